#!/usr/bin/python3
# Stand-in for the FTP servers the program uploads to: the licence host (FtpHost/FtpUser in the
# admin's licence tab, Program_NIP_Baza.lic files) and the diagnostics host (ftp.orders.example,
# user diag@orders.example, ZIP packages). Serves a local folder on loopback with the given
# accounts; no anonymous login. Debian's python3-pyftpdlib; run with /usr/bin/python3.
#   ftp-server.py --root /srv/ftp [--host 127.0.0.1] [--port 21] --user NAME:PASSWORD[:HOMEDIR] ...
# HOMEDIR is relative to --root (default: the root itself) and is created when missing; a user
# sees it as "/". The password may be empty (NAME::HOMEDIR).
import argparse
import os

from pyftpdlib.authorizers import DummyAuthorizer
from pyftpdlib.handlers import FTPHandler
from pyftpdlib.servers import FTPServer


def main():
    ap = argparse.ArgumentParser(description="FTP stand-in on loopback")
    ap.add_argument("--host", default="127.0.0.1")
    ap.add_argument("--port", type=int, default=21)
    ap.add_argument("--root", required=True, help="folder served")
    ap.add_argument("--user", action="append", required=True, metavar="NAME:PASSWORD[:HOMEDIR]")
    args = ap.parse_args()

    auth = DummyAuthorizer()
    for spec in args.user:
        name, _, rest = spec.partition(":")
        password, _, home = rest.partition(":")
        home = os.path.abspath(os.path.join(args.root, home))
        os.makedirs(home, exist_ok=True)
        auth.add_user(name, password, home, perm="elradfmwMT")

    handler = FTPHandler
    handler.authorizer = auth
    server = FTPServer((args.host, args.port), handler)
    print(f"ftp stand-in on {args.host}:{server.address[1]}, root {os.path.abspath(args.root)}", flush=True)
    server.serve_forever()


if __name__ == "__main__":
    main()
