"""Stand-in for lh_harness.supervisor.service: RunSupervisor.stop/abort write the marker (control/stop.request or
control/abort.request) that the stubs/bin/lh-harness stand-in obeys."""
import json
from datetime import datetime, timezone
from pathlib import Path


class RunSupervisor:
    def __init__(self, runs_dir, workspace_root=None, attached_only=False, attached_run_id=None):
        self.runs_dir = Path(runs_dir)
        self.workspace_root = workspace_root
        self.attached_only, self.attached_run_id = attached_only, attached_run_id

    def _request(self, run_id, kind):
        if self.attached_only and run_id != self.attached_run_id:
            raise ValueError(f"run {run_id} is not the attached run")
        control = self.runs_dir / run_id / "control"
        if not (control / "owner.json").exists():
            raise FileNotFoundError(f"no harness run {run_id} in {self.runs_dir}")
        if (control / "status.json").exists():
            status = json.loads((control / "status.json").read_text(encoding="utf-8")).get("status")
            if status in ("completed", "stopped", "aborted", "failed"):
                raise RuntimeError(f"run {run_id} has already ended ({status})")
        requested = datetime.now(timezone.utc).isoformat(timespec="seconds")
        (control / (kind + ".request")).write_text(json.dumps({"requested_at": requested}), encoding="utf-8")
        return {"run_id": run_id, "action": kind, "accepted": True, "requested_at": requested}

    def stop(self, run_id):
        return self._request(run_id, "stop")

    def abort(self, run_id):
        return self._request(run_id, "abort")
