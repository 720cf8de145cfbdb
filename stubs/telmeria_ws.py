#!/usr/bin/env python3
"""Stand-in for the Telmeria web service (sign-in and account calls), for local runs and tests only.

Answers, on 127.0.0.1, every function the library calls, from the accounts in accounts.json plus those
newSysatia creates. Signed calls are checked as RestRequestFactory.InternalRequest signs them. getSysatia
hands out the account's own Swift storage URL and a real tempauth token from the local Swift.
What it is sent (bug reports, recoveries, activation requests, publications) is kept and written to the
file named by TELMERIA_WS_STATE after each call.
Usage: telmeria_ws.py PORT   (SWIFT_URL, default http://127.0.0.1:8080, is the Swift proxy)
"""
import base64, datetime, hashlib, json, os, re, sys, threading, urllib.parse, urllib.request, uuid
from http.server import ThreadingHTTPServer, BaseHTTPRequestHandler

PORT = int(sys.argv[1])
SWIFT = os.environ.get("SWIFT_URL", "http://127.0.0.1:8080")
STATE_FILE = os.environ.get("TELMERIA_WS_STATE")
SEED = json.load(open(os.path.join(os.path.dirname(os.path.abspath(__file__)), "accounts.json")))
ACCOUNTS = {a["id"]: dict(a) for a in SEED["accounts"]}
SESSIONS = {}  # session id -> {"token", "nic"} (nic None for an anonymous session)
KEPT = {"bugReports": [], "passwordRecoveries": [], "activationEmails": [], "publications": []}
LOCK = threading.Lock()
BAD_PARAMETERS, NOT_CREDENTIALS, BAD_LOGIN = 1, 2, 3


class Error(Exception):
    def __init__(self, status, message):
        super().__init__(message)
        self.status = status


def now():
    return datetime.datetime.now(datetime.timezone.utc).strftime("%Y-%m-%dT%H:%M:%S")


def new_session(nic, login):
    sid, token = uuid.uuid4().hex, uuid.uuid4().hex
    SESSIONS[sid] = {"token": token, "nic": nic}
    return {"token": token, "session": {"id": sid, "login": login, "startDate": now(), "language": "en"}}


def account_of(session, params):
    """The account named by sysatiaId, which must be the one the session logged in to."""
    acc = ACCOUNTS.get(params.get("sysatiaId"))
    if acc is None or session is None or session["nic"] != acc["nic"]:
        raise Error(NOT_CREDENTIALS, "this session has no right on that account")
    return acc


def short(acc):
    return {k: acc.get(k) for k in ("id", "nic", "name", "offer", "status", "infraVersion", "creationDate")}


def swift_token():
    req = urllib.request.Request(SWIFT + "/auth/v1.0", headers={"X-Auth-User": "test:tester", "X-Auth-Key": "testing"})
    with urllib.request.urlopen(req) as resp:
        return resp.headers["X-Auth-Token"]


def version_tuple(v):
    return tuple(int(x) for x in v.split("."))


def call(function, p, session, base):
    if function == "getAnonymousSession":
        return new_session(None, "anonymous")
    if function == "login":
        acc = next((a for a in ACCOUNTS.values() if p.get("login") in (a["nic"], a["email"])), None)
        if acc is None or acc["password"] != p.get("password"):
            raise Error(BAD_LOGIN, "bad login or password")
        return new_session(acc["nic"], acc["nic"])
    if function == "startPasswordRecover":
        if not any(a["email"] == p.get("email") for a in ACCOUNTS.values()):
            raise Error(BAD_PARAMETERS, "no account for " + str(p.get("email")))
        KEPT["passwordRecoveries"].append({"email": p["email"], "context": p.get("context"), "date": now()})
        return True
    if function == "greeting":
        latest = SEED["latestVersion"].get(p.get("application"), "0")
        upgrade = version_tuple(p["version"]) < version_tuple(latest)
        return {"upgradeNeeded": upgrade, "canContinue": True, "trackingEnable": False, "ratingEnable": False,
                "flashMessage": "Version %s is available." % latest if upgrade else "",
                "upgradeLink": "%sdownload/%s/%s" % (base, p["application"], latest) if upgrade else ""}
    if function == "reportBug":
        KEPT["bugReports"].append(dict(p, date=now()))
        return True
    if session is None:
        raise Error(NOT_CREDENTIALS, "a session is needed")
    if function == "getHubics":
        return [short(a) for a in ACCOUNTS.values() if a["email"] == p.get("login")]
    if function == "newSysatia":
        if any(a["email"] == p.get("email") for a in ACCOUNTS.values()):
            raise Error(BAD_PARAMETERS, "an account already uses " + str(p.get("email")))
        acc = {"id": uuid.uuid4().hex[:12], "nic": "nw%d-sysa" % (len(ACCOUNTS) + 1), "email": p["email"],
               "password": p["password"], "name": "%s %s" % (p.get("name"), p.get("surname")), "offer": "Trial",
               "status": "CREATION", "infraVersion": p.get("infraVersion"), "quota": "26843545600",
               "country": p.get("country"), "language": p.get("language"), "creationDate": now()}
        ACCOUNTS[acc["id"]] = acc
        return {"sysatiaId": acc["id"], "session": new_session(acc["nic"], acc["nic"])}
    if function == "getSysatiaAgreements":
        return [{"name": a["name"], "version": a["version"], "publishDate": a["publishDate"],
                 "normalFileName": "%s-%s-%s.html" % (a["name"], p.get("offer"), p.get("country")),
                 "url": "%scontracts/%s/%s/%s.html" % (base, p.get("country"), p.get("offer"), a["name"]),
                 "text": a["text"].format(offer=p.get("offer"), country=p.get("country")) if p.get("withText") else None}
                for a in SEED["agreements"]]
    if function == "getSlideShowUrl":
        return "%sslideshow/%s/%s/%s/%s.html" % (base, p.get("application"), p.get("version"), p.get("platform"), p.get("language"))
    acc = account_of(session, p)
    if function == "getSysatia":
        storage = "%s/v1/AUTH_%s" % (SWIFT, acc["id"])
        token = swift_token()
        with urllib.request.urlopen(urllib.request.Request(storage, method="HEAD", headers={"X-Auth-Token": token})) as resp:
            used = resp.headers.get("X-Account-Bytes-Used", "0")
        return dict(short(acc), email=acc["email"], quota=acc["quota"], used=used, version=acc["infraVersion"],
                    activatedFeatures=[], credentials={"username": base64.b64encode(storage.encode()).decode(), "secret": token})
    if function == "resendActivationEmail":
        KEPT["activationEmails"].append({"sysatiaId": acc["id"], "email": acc["email"], "date": now()})
        return True
    if function == "getPublications":
        return [pub for pub in KEPT["publications"] if pub["sysatiaId"] == acc["id"]]
    if function == "newPublication":
        pub = {"sysatiaId": acc["id"], "containerName": p.get("containerName"), "fileResource": p.get("fileResource"),
               "message": p.get("comment"), "mode": (p.get("parameters") or {}).get("privileges") or "Public",
               "creationDate": now(), "expirationDate": "9999-12-31T00:00:00"}
        key = uuid.uuid4().hex[:10]
        pub["directUrl"] = "%s/v1/AUTH_%s/%s%s" % (SWIFT, acc["id"], pub["containerName"], pub["fileResource"])
        pub["indirectUrl"] = "%sp/%s" % (base, key)
        KEPT["publications"].append(pub)
        return pub
    if function == "deletePublication":
        found = [pub for pub in KEPT["publications"] if pub["sysatiaId"] == acc["id"] and pub["containerName"] == p.get("containerName")
                 and pub["fileResource"] == p.get("fileResource")]
        if not found:
            raise Error(BAD_PARAMETERS, "no such publication")
        for pub in found:
            KEPT["publications"].remove(pub)
        return None
    raise Error(BAD_PARAMETERS, "unknown function " + function)


class Handler(BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"

    def do_POST(self):
        form = urllib.parse.parse_qs(self.rfile.read(int(self.headers["Content-Length"] or 0)).decode(), keep_blank_values=True)
        field = lambda k: form.get(k, [""])[0]
        url = "http://%s%s" % (self.headers["Host"], self.path)
        base = "http://%s/" % self.headers["Host"]
        reply = {"answer": None, "version": "1.0", "error": None, "id": 0}
        try:
            with LOCK:
                params, session = json.loads(field("params") or "{}"), None
                if field("session"):
                    session = SESSIONS.get(field("session"))
                    sign = session and hashlib.sha1(("%s+%s+%s+%s" % (url, re.sub(r"\s", "", field("params")), field("nonce"),
                                                                      session["token"])).encode()).hexdigest()
                    if session is None or sign != field("sign") or params.get("sessionId") != field("session"):
                        raise Error(NOT_CREDENTIALS, "unknown session or bad signature")
                reply["answer"] = call(self.path.rstrip("/").rsplit("/", 1)[-1], params, session, base)
                if STATE_FILE:
                    with open(STATE_FILE + ".new", "w") as f:
                        json.dump(KEPT, f, indent=1)
                    os.replace(STATE_FILE + ".new", STATE_FILE)
        except Error as e:
            reply["error"] = {"status": str(e.status), "message": str(e), "exceptionType": "Error", "__class": "Error"}
        body = json.dumps(reply).encode()
        self.send_response(200)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)

    def log_message(self, fmt, *args):
        sys.stderr.write("telmeria-ws: %s\n" % (fmt % args))


ThreadingHTTPServer(("127.0.0.1", PORT), Handler).serve_forever()
