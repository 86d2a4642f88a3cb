#!/usr/bin/env python3
"""Stand-in for the console server that the manual-deploy UI (003) and installer (010) ask.

Serves HTTPS on 127.0.0.1 (port 10632 unless given) with a self-signed certificate made at start:
/setting, /apro/port and /apro/account answer the JSON data files beside this script, and
/apro/relay answers the relay program given with --relay.
Usage: console_server.py [--port N] [--relay PATH-TO-RemoteRelayControl.exe]
"""
import argparse
import http.server
import os
import ssl
import subprocess
import tempfile

HERE = os.path.dirname(os.path.abspath(__file__))
DATA = {"/setting": "setting.json", "/apro/port": "port.json", "/apro/account": "account.json"}


def main():
    parser = argparse.ArgumentParser()
    parser.add_argument("--port", type=int, default=10632)
    parser.add_argument("--relay", default=os.path.join(HERE, "..", "RemoteRelayControl", "bin", "Debug", "net48", "RemoteRelayControl.exe"))
    args = parser.parse_args()

    class Handler(http.server.BaseHTTPRequestHandler):
        def do_GET(self):
            path = self.path.split("?")[0]
            if path in DATA:
                file, kind = os.path.join(HERE, DATA[path]), "application/json"
            elif path == "/apro/relay":
                file, kind = args.relay, "application/octet-stream"
            else:
                self.send_error(404)
                return
            with open(file, "rb") as f:
                body = f.read()
            self.send_response(200)
            self.send_header("Content-Type", kind)
            self.send_header("Content-Length", str(len(body)))
            self.end_headers()
            self.wfile.write(body)

    folder = tempfile.mkdtemp()
    cert, key = os.path.join(folder, "cert.pem"), os.path.join(folder, "key.pem")
    subprocess.run(["openssl", "req", "-x509", "-newkey", "rsa:2048", "-nodes", "-days", "1", "-subj", "/CN=127.0.0.1",
                    "-keyout", key, "-out", cert], check=True, capture_output=True)
    server = http.server.ThreadingHTTPServer(("127.0.0.1", args.port), Handler)
    context = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
    context.load_cert_chain(cert, key)
    server.socket = context.wrap_socket(server.socket, server_side=True)
    print("console stand-in on https://127.0.0.1:%d/" % args.port, flush=True)
    server.serve_forever()


if __name__ == "__main__":
    main()
