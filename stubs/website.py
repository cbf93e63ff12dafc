#!/usr/bin/env python3
"""Stand-in for the ColorTuner website (AppConfig.Website), for runs and tests on this machine.

The licence endpoints always refuse, as a licence server stand-in must: no key, free hour or
billing portal is ever granted. /api/report stores each problem report (the multipart form that
ReportProblem sends) in a numbered folder of its own under the folder named at start.

    python3 stubs/website.py --port 8790 --reports /tmp/reports
    COLORTUNER_API=http://127.0.0.1:8790 mono src/bin/Debug/net48/ColorTuner.exe ...

It listens on 127.0.0.1 only. With --port 0 the system picks a free port; the first line printed
is the address it listens on.
"""
import argparse
import email.parser
import email.policy
import json
import os
import threading
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

REFUSALS = {
    "/api/activate": (403, {"error": "invalid_key", "message": "This license key isn't valid."}),
    "/api/trial": (403, {"error": "trial_unavailable", "message": "The free hour isn't available on this PC."}),
    "/api/portal": (404, {"error": "no_subscription", "message": "No subscription was found for this key."}),
}


class Handler(BaseHTTPRequestHandler):
    reports = "."
    lock = threading.Lock()

    def answer(self, status, body):
        data = json.dumps(body).encode()
        self.send_response(status)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def do_POST(self):
        body = self.rfile.read(int(self.headers.get("Content-Length") or 0))
        if self.path in REFUSALS:
            self.answer(*REFUSALS[self.path])
        elif self.path == "/api/report":
            self.report(body)
        else:
            self.answer(404, {"error": "not_found", "message": "Nothing here."})

    def report(self, body):
        head = "Content-Type: %s\r\n\r\n" % self.headers.get("Content-Type", "")
        form = email.parser.BytesParser(policy=email.policy.HTTP).parsebytes(head.encode() + body)
        fields, shot = {}, None
        if form.is_multipart():
            for part in form.iter_parts():
                name = part.get_param("name", header="content-disposition")
                if name == "screenshot":
                    shot = part.get_payload(decode=True)
                elif name:
                    fields[name] = part.get_payload(decode=True).decode("utf-8", "replace")
        if not fields.get("message", "").strip():
            self.answer(400, {"error": "empty", "message": "The report has no message."})
            return
        with Handler.lock:
            number = len(os.listdir(self.reports)) + 1
            folder = os.path.join(self.reports, "%04d" % number)
            os.makedirs(folder)
        with open(os.path.join(folder, "report.json"), "w") as f:
            json.dump(fields, f, indent=2)
        if shot:
            with open(os.path.join(folder, "screenshot.png"), "wb") as f:
                f.write(shot)
        self.answer(200, {"ok": True, "message": "Thanks! Your report #%d is stored." % number})

    def log_message(self, fmt, *args):
        pass


def main():
    p = argparse.ArgumentParser(description=__doc__.splitlines()[0])
    p.add_argument("--port", type=int, default=8790)
    p.add_argument("--reports", required=True, help="folder that receives one folder per report")
    a = p.parse_args()
    os.makedirs(a.reports, exist_ok=True)
    Handler.reports = a.reports
    server = ThreadingHTTPServer(("127.0.0.1", a.port), Handler)
    print("http://127.0.0.1:%d" % server.server_address[1], flush=True)
    server.serve_forever()


if __name__ == "__main__":
    main()
