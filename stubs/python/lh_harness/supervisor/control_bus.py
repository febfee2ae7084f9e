"""Stand-in for lh_harness.supervisor.control_bus: a run's control bus, appended to control/bus.jsonl in its folder."""
import json
import uuid
from datetime import datetime, timezone
from pathlib import Path


class ControlBus:
    def __init__(self, run_dir):
        self.run_dir = Path(run_dir)
        self.path = self.run_dir / "control" / "bus.jsonl"

    def append(self, kind, payload, created_by="", command_id=None):
        if not (self.run_dir / "control" / "owner.json").exists():
            raise FileNotFoundError(f"no harness run in {self.run_dir}")
        message = {"id": command_id or uuid.uuid4().hex, "kind": kind, "payload": payload, "created_by": created_by,
                   "created_at": datetime.now(timezone.utc).isoformat(timespec="seconds")}
        with open(self.path, "a", encoding="utf-8") as f:
            f.write(json.dumps(message, ensure_ascii=False) + "\n")
        return message
