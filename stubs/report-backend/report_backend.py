#!/usr/bin/env python3
"""Stand-in for the problem-report backend that XLab.Report.Client sends to (the real service is
not reachable from test machines).

POST {prefix}/reports, multipart/form-data with the fields product, version, message and an optional
file part log, and the header X-Product-Key. A report without a key is refused with 401; otherwise it
is stored as <dir>/<reportId>/ (fields.json and the log file) and answered 201 {"reportId": "..."}.

    python3 stubs/report-backend/report_backend.py --port 8091 --dir /tmp/reports
then DORRIRIX_REPORT_ENDPOINT=http://127.0.0.1:8091/report-api/
"""
import argparse
import email.parser
import email.policy
import http.server
import json
import os
import uuid


def main():
    parser = argparse.ArgumentParser()
    parser.add_argument("--port", type=int, default=8091)
    parser.add_argument("--dir", required=True)
    args = parser.parse_args()

    class Handler(http.server.BaseHTTPRequestHandler):
        def do_POST(self):
            if not self.path.rstrip("/").endswith("/reports"):
                self.send_error(404)
                return
            if not self.headers.get("X-Product-Key"):
                self.send_error(401)
                return
            body = self.rfile.read(int(self.headers.get("Content-Length", 0)))
            head = f"Content-Type: {self.headers.get('Content-Type', '')}\r\n\r\n".encode()
            message = email.parser.BytesParser(policy=email.policy.HTTP).parsebytes(head + body)
            if not message.is_multipart():
                self.send_error(400)
                return
            report_id = uuid.uuid4().hex[:12]
            folder = os.path.join(args.dir, report_id)
            os.makedirs(folder)
            fields = {}
            for part in message.iter_parts():
                name = part.get_param("name", header="content-disposition")
                data = part.get_payload(decode=True) or b""
                if part.get_filename():
                    with open(os.path.join(folder, os.path.basename(part.get_filename())), "wb") as out:
                        out.write(data)
                else:
                    fields[name] = data.decode("utf-8")
            with open(os.path.join(folder, "fields.json"), "w", encoding="utf-8") as out:
                json.dump(fields, out, ensure_ascii=False)
            answer = json.dumps({"reportId": report_id}).encode()
            self.send_response(201)
            self.send_header("Content-Type", "application/json")
            self.send_header("Content-Length", str(len(answer)))
            self.end_headers()
            self.wfile.write(answer)

        def log_message(self, *_):
            pass

    os.makedirs(args.dir, exist_ok=True)
    http.server.ThreadingHTTPServer(("127.0.0.1", args.port), Handler).serve_forever()


if __name__ == "__main__":
    main()
