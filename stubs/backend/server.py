#!/usr/bin/env python3
"""Stand-in for the product's web backend (the service at LORRINO_BACKEND_URL): sign-in, account, licence tier,
billing, devices, runners, run dispatch, support tickets and the remote Hermes chat. Standard library only, all data in memory.

    python3 stubs/backend/server.py PORT      (PORT 0 = any free port)

It listens on 127.0.0.1 and prints the port it bound as the first line on stdout. Every account is free tier and
billing answers unpaid (402). POST /v1/test/account, POST /v1/test/assignment and GET /v1/test/runs/{id} are test-only
calls (README): the program never makes them.
"""
import hashlib
import hmac
import json
import re
import secrets
import sys
import threading
import time
import traceback
from datetime import datetime, timezone
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs, urlsplit

TIERS = ("free", "premium_1m", "premium_6m", "premium_1y", "fulltime")
STATUSES = ("active", "suspended", "canceled", "expired")
PLANS = {
    "free": {"concurrent_runs": 1, "runners": 1, "rounds_per_run": 25, "history_days": 7},
    "premium": {"concurrent_runs": 10, "runners": 3, "rounds_per_run": 100, "history_days": 90},
    "fulltime": {"concurrent_runs": 20, "runners": 0, "rounds_per_run": 1000, "history_days": 0},
}
PRICES = {"monthly": 19900, "halfyear": 99900, "yearly": 179900, "fulltime": 499900}
FEATURES = ("agent_runs", "gsd_orchestration", "tests_ci", "cloud_backup", "browser", "automation", "guided_workflow",
            "ship", "worktrees", "evidence", "resume", "documentation", "plans", "prompts", "evals", "governance",
            "mcp", "api_console", "onboarding")
TICKET_KINDS = ("bug", "agent", "billing", "account", "other")
MAX_DESCRIPTION = 10000
MAX_BODY = 1 << 20
UNPAID = "Platby nejsou v testovacím prostředí dostupné."

# All state, guarded by STATE (a Condition, so that a handler may wait for a change, e.g. a long poll).
STATE = threading.Condition()
ACCOUNTS = {}        # e-mail -> account dict
TOKENS = {}          # session token -> e-mail
BROWSER_CODES = {}   # one-time dashboard code -> e-mail
_ids = iter(range(1, 1 << 62))


class ApiError(Exception):
    def __init__(self, status, text):
        super().__init__(text)
        self.status, self.text = status, text


class Stream:
    """A text/event-stream answer: the chunks are written after the state lock is released."""
    def __init__(self, events):
        self.events = events


class Request:
    def __init__(self, handler, params, query, body):
        self.headers, self.params, self.query, self.body = handler.headers, params, query, body
        self.account = self.token = None


def now():
    return datetime.now(timezone.utc).isoformat(timespec="seconds").replace("+00:00", "Z")


def iso(value):
    if value is None:
        return None
    try:
        parsed = datetime.fromisoformat(str(value).replace("Z", "+00:00"))
    except ValueError:
        raise ApiError(400, "Neplatné datum.")
    if parsed.tzinfo is None:
        parsed = parsed.replace(tzinfo=timezone.utc)
    return parsed.astimezone(timezone.utc).isoformat(timespec="seconds").replace("+00:00", "Z")


def hash_password(password, salt):
    return hashlib.pbkdf2_hmac("sha256", password.encode("utf-8"), salt, 100_000)


def level(account):
    """The plan level the tier grants, by the same rule as the client's LicenseInfo.GateLevel."""
    expires = account["expires_at"]
    if account["status"] != "active" or (expires is not None and expires <= now()):
        return "free"
    if account["tier"] == "fulltime":
        return "fulltime"
    return "premium" if account["tier"].startswith("premium_") else "free"


def text_field(body, name):
    value = body.get(name, "")
    if not isinstance(value, str):
        raise ApiError(400, f"Pole „{name}“ musí být text.")
    return value.strip()


# ---- Route table: (method, path pattern, handler, needs a signed-in account) ----
ROUTES = []


def route(method, pattern, auth=True):
    def add(handler):
        ROUTES.append((method, re.compile(pattern), handler, auth))
        return handler
    return add


# ---- Sign-in ----
def credentials(body):
    email, password = text_field(body, "email").lower(), body.get("password")
    if not email or not isinstance(password, str) or not password:
        raise ApiError(400, "Vyplň e-mail i heslo.")
    return email, password


def issue_token(email):
    token = secrets.token_urlsafe(32)
    TOKENS[token] = email
    return {"token": token}


@route("POST", "/v1/auth/register", auth=False)
def register(req):
    email, password = credentials(req.body)
    if not re.fullmatch(r"[^@\s]+@[^@\s]+\.[^@\s]+", email):
        raise ApiError(400, "Neplatná e-mailová adresa.")
    if len(password) < 8:
        raise ApiError(400, "Heslo musí mít aspoň 8 znaků.")
    if email in ACCOUNTS:
        raise ApiError(409, "Účet s tímto e-mailem už existuje.")
    salt = secrets.token_bytes(16)
    ACCOUNTS[email] = {
        "email": email, "salt": salt, "hash": hash_password(password, salt),
        "name": "", "organization": "", "role": "",
        "tier": "free", "status": "active", "expires_at": None,
        "gates": {}, "entitlements": {}, "channel": "release",
        "devices": {}, "runners": {}, "runs": {}, "incidents": [], "hermes_sessions": {},
    }
    return 201, issue_token(email)


@route("POST", "/v1/auth/login", auth=False)
def login(req):
    email, password = credentials(req.body)
    account = ACCOUNTS.get(email)
    if account is None or not hmac.compare_digest(account["hash"], hash_password(password, account["salt"])):
        raise ApiError(401, "Špatný e-mail nebo heslo.")
    return issue_token(email)


@route("POST", "/v1/auth/logout")
def logout(req):
    TOKENS.pop(req.token, None)
    return 204, None


@route("POST", "/v1/auth/browser-link")
def browser_link(req):
    code = secrets.token_urlsafe(16)
    BROWSER_CODES[code] = req.account["email"]
    return {"path": "/dashboard?code=" + code}


@route("GET", "/dashboard", auth=False)
def dashboard(req):
    email = BROWSER_CODES.pop(req.query.get("code", [""])[0], None)
    if email is None:
        raise ApiError(403, "Odkaz už neplatí. Otevři dashboard znovu z aplikace.")
    account = ACCOUNTS[email]
    return {"email": email, "tier": account["tier"], "devices": len(account["devices"]),
            "runners": len(account["runners"]), "incidents": len(account["incidents"])}


# ---- Account and licence ----
def me_of(account):
    return {key: account[key] for key in ("email", "name", "organization", "role", "tier", "status", "expires_at")}


@route("GET", "/v1/me")
def get_me(req):
    return me_of(req.account)


@route("PATCH", "/v1/me")
def patch_me(req):
    for key in ("name", "organization", "role"):
        if key in req.body:
            req.account[key] = text_field(req.body, key)
    return me_of(req.account)


@route("GET", "/v1/limits")
def limits(req):
    lvl = level(req.account)
    return {"level": lvl, "limits": PLANS[lvl], "plans": PLANS}


@route("GET", "/v1/entitlements")
def entitlements(req):
    return {"entitlements": req.account["entitlements"]}


@route("GET", "/v1/feature-gates")
def feature_gates(req):
    return {"gates": req.account["gates"]}


@route("GET", "/v1/config/features")
def features(req):
    return {"features": {name: True for name in FEATURES}}


@route("GET", "/v1/prices")
def prices(req):
    return {"prices": PRICES}


@route("GET", "/v1/updates/channel")
def update_channel(req):
    return {"channel": req.account["channel"]}


@route("POST", "/v1/billing/checkout")
def checkout(req):
    if req.body.get("tier") not in TIERS[1:]:
        raise ApiError(400, "Neznámý tarif.")
    raise ApiError(402, UNPAID)


@route("POST", "/v1/billing/portal")
def portal(req):
    raise ApiError(402, UNPAID)


# ---- Devices and runners ----
def find(items, item_id, missing):
    item = items.get(int(item_id))
    if item is None:
        raise ApiError(404, missing)
    return item


@route("POST", "/v1/devices")
def report_device(req):
    name = text_field(req.body, "name")
    if not name:
        raise ApiError(400, "Chybí název zařízení.")
    devices = req.account["devices"]
    device = next((d for d in devices.values() if d["name"] == name), None)
    if device is None:
        device = {"id": next(_ids), "name": name}
        devices[device["id"]] = device
    device.update(os=text_field(req.body, "os"), status=text_field(req.body, "status") or "online", last_seen_at=now())
    return device


@route("GET", "/v1/devices")
def list_devices(req):
    return list(req.account["devices"].values())


@route("DELETE", r"/v1/devices/(\d+)")
def delete_device(req):
    device = find(req.account["devices"], req.params[0], "Zařízení nenalezeno.")
    del req.account["devices"][device["id"]]
    return 204, None


@route("POST", "/v1/runners")
def register_runner(req):
    machine_key = text_field(req.body, "machine_key")
    if not machine_key:
        raise ApiError(400, "Chybí klíč stroje.")
    runners = req.account["runners"]
    runner = next((r for r in runners.values() if r["machine_key"] == machine_key), None)
    if runner is None:
        allowed = PLANS[level(req.account)]["runners"]
        if 0 < allowed <= len(runners):
            raise ApiError(402, f"Tvůj plán dovoluje nejvýš {allowed} počítač(e) s runnerem. "
                                "Odeber jiný, nebo přejdi na vyšší plán.")
        runner = {"id": next(_ids), "machine_key": machine_key}
        runners[runner["id"]] = runner
    work_of(runner["id"])["seen"] = time.monotonic()
    runner.update(name=text_field(req.body, "name") or machine_key, os=text_field(req.body, "os"),
                  version=text_field(req.body, "app_version"), status="online", last_seen_at=now())
    return public_runner(runner)


def public_runner(runner):
    return {key: value for key, value in runner.items() if key != "machine_key"}


@route("GET", "/v1/runners")
def list_runners(req):
    sweep(req.account)
    return [public_runner(r) for r in req.account["runners"].values()]


@route("DELETE", r"/v1/runners/(\d+)")
def delete_runner(req):
    runner = find(req.account["runners"], req.params[0], "Runner nenalezen.")
    del req.account["runners"][runner["id"]]
    return 204, None


# ---- Run dispatch (notes/2-agent.md §3.2) ----
RUN_STATUSES = ("starting", "running", "waiting_approval", "stopping", "completed", "incomplete", "blocked", "failed",
                "cancelled")
ENDED = ("completed", "incomplete", "blocked", "failed", "cancelled", "orphaned")
COMMAND_KINDS = ("stop", "abort", "instructions")
OUTCOMES = ("applied", "rejected", "failed")
ORPHAN_AFTER = 60   # seconds without an open work poll after which a runner is offline and its active runs orphaned
REOFFER_AFTER = 3   # seconds after which an assignment nobody claimed is offered again
WORK = {}           # runner id -> {"commands": queued for it, "polls": open work polls, "seen": monotonic time}


def work_of(runner_id):
    return WORK.setdefault(runner_id, {"commands": [], "polls": 0, "seen": time.monotonic()})


def optional_text(body, name):
    return "" if body.get(name) is None else text_field(body, name)


def whole_number(body, name, default=0):
    value = body.get(name, default)
    if isinstance(value, bool) or not isinstance(value, int):
        raise ApiError(400, f"Pole „{name}“ musí být celé číslo.")
    return value


def changed(run):
    run["revision"] += 1
    STATE.notify_all()


def set_status(run, status, rounds=0, error=""):
    # Only a new status raises the revision: a round's progress leaves a stop or abort the user sends valid.
    if status != run["status"]:
        run["revision"] += 1
    run["status"] = status
    run["rounds_run"] = max(run["rounds_run"], rounds)
    run["log"].append("status:" + status)
    if status != "starting" and run["started_at"] is None:
        run["started_at"] = now()
    if status in ENDED:
        run["ended_at"] = run["ended_at"] or now()
        run["abort_reason"] = error or run["abort_reason"]
    else:
        run["ended_at"] = None
    STATE.notify_all()


def sweep(account):
    """A runner whose work polls stopped goes offline; the active runs of a runner that is offline or removed are orphaned."""
    for runner in account["runners"].values():
        work = work_of(runner["id"])
        if work["polls"] == 0 and time.monotonic() - work["seen"] > ORPHAN_AFTER:
            runner["status"] = "offline"
    for run in account["runs"].values():
        runner = account["runners"].get(run["runner_id"])
        if run["status"] not in ENDED and run["runner_id"] is not None and (runner is None or runner["status"] == "offline"):
            set_status(run, "orphaned", error="Stroj přestal odpovídat.")


def public_run(account, run):
    runner = account["runners"].get(run["runner_id"])
    fields = ("id", "revision", "runner_id", "workdir", "task", "agent", "model", "max_rounds", "rounds_run", "status",
              "created_at", "started_at", "ended_at", "abort_reason")
    return {**{key: run[key] for key in fields}, "active": run["status"] not in ENDED,
            "runner_name": runner["name"] if runner else None}


def find_run(req):
    run = req.account["runs"].get(req.params[0])
    if run is None:
        raise ApiError(404, "Běh nenalezen.")
    return run


def new_run(req, claimed):
    body, account = req.body, req.account
    agent = text_field(body, "agent")
    if not agent:
        raise ApiError(400, "Chybí agent.")
    runner_id = body.get("runner_id")
    if runner_id is not None:
        runner_id = find(account["runners"], whole_number(body, "runner_id"), "Runner nenalezen.")["id"]
    limits = PLANS[level(account)]
    max_rounds = whole_number(body, "max_rounds")
    if 0 < limits["rounds_per_run"] < max_rounds:
        raise ApiError(402, f"Tvůj plán dovoluje nejvýš {limits['rounds_per_run']} kol na běh.")
    sweep(account)
    active = sum(run["status"] not in ENDED for run in account["runs"].values())
    if 0 < limits["concurrent_runs"] <= active:
        raise ApiError(429, f"Tvůj plán dovoluje nejvýš {limits['concurrent_runs']} souběžný(ch) běh(ů). "
                            "Počkej, až některý skončí, nebo přejdi na vyšší plán.")
    run = {"id": "r_" + secrets.token_hex(8), "revision": 1, "runner_id": runner_id, "claimed": claimed, "offered": 0.0,
           "workdir": optional_text(body, "workdir"), "task": optional_text(body, "task"), "agent": agent,
           "model": optional_text(body, "model") or None, "max_rounds": max_rounds, "rounds_run": 0,
           "status": "starting", "created_at": now(), "started_at": None, "ended_at": None, "abort_reason": None,
           "events": {}, "commands": [], "log": []}
    account["runs"][run["id"]] = run
    STATE.notify_all()
    return run


@route("POST", "/v1/runs")
def create_run(req):
    run = new_run(req, claimed=True)
    return 201, {"id": run["id"], "revision": run["revision"]}


@route("GET", "/v1/runs")
def list_runs(req):
    sweep(req.account)
    try:
        limit = min(max(int(req.query.get("limit", ["50"])[0]), 1), 200)
    except ValueError:
        raise ApiError(400, "Neplatný limit.")
    only_active = req.query.get("status", [""])[0] == "active"
    runs = [public_run(req.account, run) for run in reversed(list(req.account["runs"].values()))]
    return [run for run in runs if run["active"] or not only_active][:limit]


@route("GET", r"/v1/runners/(\d+)/work")
def poll_work(req):
    runner = find(req.account["runners"], req.params[0], "Runner nenalezen.")
    try:
        wait = min(max(float(req.query.get("wait", ["25"])[0]), 0.0), 60.0)
    except ValueError:
        raise ApiError(400, "Neplatné čekání.")
    work = work_of(runner["id"])
    work["polls"] += 1
    runner.update(status="online", last_seen_at=now())
    try:
        deadline = time.monotonic() + wait
        while True:
            moment = time.monotonic()
            offers = [run for run in req.account["runs"].values()
                      if run["runner_id"] == runner["id"] and not run["claimed"] and run["status"] == "starting"
                      and moment - run["offered"] >= REOFFER_AFTER]
            if offers or work["commands"] or moment >= deadline:
                break
            STATE.wait(min(deadline - moment, REOFFER_AFTER))
        for run in offers:
            run["offered"] = moment
        commands, work["commands"] = work["commands"], []
    finally:
        work["polls"] -= 1
        work["seen"] = time.monotonic()
    return {"assignments": [{key: run[key] for key in ("id", "agent", "model", "task", "max_rounds")} for run in offers],
            "commands": [{key: command[key] for key in ("id", "run_id", "kind", "payload")} for command in commands]}


@route("POST", r"/v1/runs/([\w-]+)/claim")
def claim_run(req):
    run = find_run(req)
    if run["claimed"] or run["runner_id"] != req.body.get("runner_id"):
        raise ApiError(409, "Běh už převzal jiný stroj.")
    run["claimed"] = True
    changed(run)
    return {"revision": run["revision"]}


@route("POST", r"/v1/runs/([\w-]+)/status")
def report_status(req):
    run = find_run(req)
    status = text_field(req.body, "status")
    if status not in RUN_STATUSES:
        raise ApiError(400, "Neznámý stav běhu.")
    set_status(run, status, whole_number(req.body, "rounds_run"), optional_text(req.body, "error"))
    return {"revision": run["revision"]}


@route("POST", r"/v1/runs/([\w-]+)/events")
def report_events(req):
    run = find_run(req)
    events = req.body.get("events")
    if not isinstance(events, list) or not all(isinstance(e, dict) for e in events):
        raise ApiError(400, "Chybí seznam událostí.")
    acked = []
    for event in events:
        seq, kind = whole_number(event, "seq", None), text_field(event, "kind")
        if seq not in run["events"]:
            run["events"][seq] = {"seq": seq, "kind": kind, "payload": event.get("payload"), "received_at": now()}
            run["log"].append("event:" + kind)
        acked.append(seq)
    return {"acked": acked}


@route("POST", r"/v1/runs/([\w-]+)/fail")
def fail_run(req):
    run = find_run(req)
    set_status(run, "failed", error=optional_text(req.body, "reason"))
    return {"revision": run["revision"]}


@route("POST", r"/v1/runs/([\w-]+)/commands")
def send_command(req):
    run = find_run(req)
    kind = text_field(req.body, "kind")
    if kind not in COMMAND_KINDS:
        raise ApiError(400, "Neznámý pokyn.")
    if whole_number(req.body, "revision") != run["revision"]:
        raise ApiError(409, "Běh se mezitím změnil. Obnov seznam a zkus to znovu.")
    if run["status"] in ENDED:
        raise ApiError(409, "Běh už skončil.")
    if run["runner_id"] not in req.account["runners"]:
        raise ApiError(409, "Běh nemá stroj, který by pokyn převzal.")
    payload = req.body.get("payload")
    command = {"id": "c_" + secrets.token_hex(8), "run_id": run["id"], "kind": kind,
               "payload": payload if isinstance(payload, dict) else {}, "created_at": now(),
               "outcome": None, "detail": None}
    run["commands"].append(command)
    work_of(run["runner_id"])["commands"].append(command)
    changed(run)
    return 202, {"id": command["id"]}


@route("POST", r"/v1/runs/([\w-]+)/commands/([\w-]+)/result")
def command_result(req):
    run = find_run(req)
    command = next((c for c in run["commands"] if c["id"] == req.params[1]), None)
    if command is None:
        raise ApiError(404, "Pokyn nenalezen.")
    outcome = text_field(req.body, "outcome")
    if outcome not in OUTCOMES:
        raise ApiError(400, "Neznámý výsledek pokynu.")
    command.update(outcome=outcome, detail=optional_text(req.body, "detail"), resolved_at=now())
    return {}



# ---- Support tickets ----
@route("POST", "/v1/incidents")
def create_incident(req):
    kind, description = text_field(req.body, "kind"), text_field(req.body, "description")
    if kind not in TICKET_KINDS:
        raise ApiError(400, "Neznámý druh hlášení.")
    if not description:
        raise ApiError(400, "Chybí popis problému.")
    if len(description) > MAX_DESCRIPTION:
        raise ApiError(413, "Popis je příliš dlouhý.")
    ticket = {"id": next(_ids), "kind": kind, "status": "open", "reason": description, "action": None,
              "created_at": now(), "resolved_at": None}
    req.account["incidents"].append(ticket)
    return 201, ticket


@route("GET", "/v1/incidents")
def list_incidents(req):
    return list(reversed(req.account["incidents"]))


# ---- Remote Hermes (OpenAI-style chat; needs the hermes_remote entitlement) ----
def hermes_licensed(req):
    if req.account["entitlements"].get("hermes_remote") is not True:
        raise ApiError(403, "Hermes Remote není součástí tvé licence.")


@route("GET", "/v1/hermes/v1/models")
def hermes_models(req):
    hermes_licensed(req)
    return {"object": "list", "data": [{"id": "hermes-agent", "object": "model", "owned_by": "lorrino"}]}


@route("POST", "/v1/hermes/v1/chat/completions")
def hermes_chat(req):
    hermes_licensed(req)
    messages = req.body.get("messages")
    prompts = [m.get("content") for m in messages or [] if isinstance(m, dict) and m.get("role") == "user"]
    if not prompts or not isinstance(prompts[-1], str) or not prompts[-1].strip():
        raise ApiError(400, "Chybí zpráva uživatele.")
    sessions = req.account["hermes_sessions"]
    session = req.headers.get("X-Hermes-Session-Id") or "bez-relace"
    sessions[session] = sessions.get(session, 0) + 1
    reply = f"Hermes (zpráva {sessions[session]} v relaci): přijal jsem „{prompts[-1].strip()}“."
    model = req.body.get("model") or "hermes-agent"
    if not req.body.get("stream"):
        return {"object": "chat.completion", "model": model,
                "choices": [{"index": 0, "message": {"role": "assistant", "content": reply},
                             "finish_reason": "stop"}]}
    chunk_id = "chatcmpl-" + secrets.token_hex(8)
    pieces = re.findall(r"\S+\s*", reply)
    events = [{"id": chunk_id, "object": "chat.completion.chunk", "model": model,
               "choices": [{"index": 0, "delta": {"role": "assistant", "content": piece} if i == 0 else
                            {"content": piece}, "finish_reason": None}]} for i, piece in enumerate(pieces)]
    return Stream(events)


# ---- Test-only: the program never makes this call (README) ----
@route("POST", "/v1/test/account", auth=False)
def test_account(req):
    account = ACCOUNTS.get(text_field(req.body, "email").lower())
    if account is None:
        raise ApiError(404, "Účet neexistuje.")
    body = req.body
    if "tier" in body and body["tier"] not in TIERS or "status" in body and body["status"] not in STATUSES:
        raise ApiError(400, "Neznámý tarif nebo stav.")
    for key, kind in (("gates", dict), ("entitlements", dict), ("channel", str)):
        if key in body and not isinstance(body[key], kind):
            raise ApiError(400, f"Neplatné pole „{key}“.")
    account.update({key: body[key] for key in ("tier", "status", "gates", "entitlements", "channel") if key in body})
    if "expires_at" in body:
        account["expires_at"] = iso(body["expires_at"])
    return {**me_of(account), "gates": account["gates"], "entitlements": account["entitlements"],
            "channel": account["channel"]}


@route("POST", "/v1/test/assignment")
def test_assignment(req):
    """What the web dashboard does: a run assigned to one of the account's runners, offered by its work poll."""
    if req.body.get("runner_id") is None:
        raise ApiError(400, "Chybí runner.")
    return 201, public_run(req.account, new_run(req, claimed=False))


@route("GET", r"/v1/test/runs/([\w-]+)")
def test_run(req):
    run = find_run(req)
    return {**public_run(req.account, run), "claimed": run["claimed"], "log": run["log"],
            "events": [run["events"][seq] for seq in sorted(run["events"])], "commands": run["commands"]}


# ---- HTTP ----
class Handler(BaseHTTPRequestHandler):
    server_version = "LorrinoBackendStandIn/1"

    def do_GET(self):
        try:
            status, payload = self.respond()
        except ApiError as error:
            status, payload = error.status, {"error": error.text}
        except Exception as error:
            traceback.print_exc()
            status, payload = 500, {"error": f"Chyba serveru: {error}"}
        if isinstance(payload, Stream):
            self.stream(payload)
        else:
            self.send_json(status, payload)

    do_POST = do_PATCH = do_PUT = do_DELETE = do_GET

    def respond(self):
        url = urlsplit(self.path)
        body = self.read_body()
        known_path = False
        for method, pattern, handler, auth in ROUTES:
            match = pattern.fullmatch(url.path)
            if not match:
                continue
            known_path = True
            if method != self.command:
                continue
            req = Request(self, match.groups(), parse_qs(url.query), body)
            with STATE:
                if auth:
                    self.sign_in(req)
                result = handler(req)
            return result if isinstance(result, tuple) else (200, result)
        raise ApiError(405 if known_path else 404, "Metoda není povolena." if known_path else "Neznámá adresa.")

    def read_body(self):
        if "chunked" in (self.headers.get("Transfer-Encoding") or "").lower():
            raw = b""
            while size := int(self.rfile.readline().split(b";")[0].strip() or b"0", 16):
                raw += self.rfile.read(size)
                self.rfile.readline()
                if len(raw) > MAX_BODY:
                    raise ApiError(413, "Požadavek je příliš velký.")
            while self.rfile.readline().strip():
                pass
        else:
            length = int(self.headers.get("Content-Length") or 0)
            if length > MAX_BODY:
                raise ApiError(413, "Požadavek je příliš velký.")
            raw = self.rfile.read(length) if length else b""
        if not raw.strip():
            return {}
        try:
            body = json.loads(raw)
        except ValueError:
            raise ApiError(400, "Neplatný JSON.")
        if not isinstance(body, dict):
            raise ApiError(400, "Tělo požadavku musí být objekt JSON.")
        return body

    def sign_in(self, req):
        scheme, _, token = (self.headers.get("Authorization") or "").partition(" ")
        email = TOKENS.get(token.strip()) if scheme.lower() == "bearer" else None
        if email is None:
            raise ApiError(401, "Přihlášení vypršelo. Přihlas se znovu.")
        req.token, req.account = token.strip(), ACCOUNTS[email]

    def send_json(self, status, payload):
        data = b"" if payload is None else json.dumps(payload, ensure_ascii=False).encode("utf-8")
        self.send_response(status)
        if payload is not None:
            self.send_header("Content-Type", "application/json; charset=utf-8")
        self.send_header("Content-Length", str(len(data)))
        self.send_header("Connection", "close")
        self.end_headers()
        self.wfile.write(data)

    def stream(self, payload):
        self.send_response(200)
        self.send_header("Content-Type", "text/event-stream; charset=utf-8")
        self.send_header("Cache-Control", "no-cache")
        self.send_header("Connection", "close")
        self.end_headers()
        for event in payload.events:
            self.wfile.write(("data: " + json.dumps(event, ensure_ascii=False) + "\n\n").encode("utf-8"))
            self.wfile.flush()
        self.wfile.write(b"data: [DONE]\n\n")

    def log_message(self, format, *args):
        pass


def main():
    server = ThreadingHTTPServer(("127.0.0.1", int(sys.argv[1]) if len(sys.argv) > 1 else 0), Handler)
    server.daemon_threads = True
    print(server.server_address[1], flush=True)
    try:
        server.serve_forever()
    except KeyboardInterrupt:
        pass


if __name__ == "__main__":
    main()
