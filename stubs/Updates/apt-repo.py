#!/usr/bin/env python3
# Stand-in for the apt repository that the installed system's update script and the app's update
# notice read (the URIs: line of /usr/share/bribero/apt/bribero.sources). It serves, on 127.0.0.1,
# one suite "stable" with one component "main", computed afresh for each request from the package
# files it is given: each file in DIR/pool stands for one package, and its text is that package's
# control paragraph (Package:, Version:, Architecture:, ...).
#   GET /dists/stable/main/binary-ARCH/Packages  the paragraphs of ARCH and "all", each with the
#                                                Filename:, Size: and SHA256: of its file
#   GET /dists/stable/Release                    the suite, its date, and the size and SHA256 of
#                                                each Packages index
#   GET /pool/NAME                               the package file
# Usage: apt-repo.py DIR. It binds a free port, writes it to DIR/port, and stops by itself once the
# process that started it has ended.
import hashlib, os, sys, threading, time
from email.utils import formatdate
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

root = sys.argv[1]
pool = os.path.join(root, "pool")
ARCHES = ("amd64", "arm64")


def packages(arch):
    """The Packages index of arch: one paragraph per package file of arch or all, by file name."""
    out = []
    for name in sorted(os.listdir(pool)):
        with open(os.path.join(pool, name), "rb") as f:
            data = f.read()
        text = data.decode()
        of = next((line[13:].strip() for line in text.splitlines() if line.startswith("Architecture:")), "all")
        if of not in (arch, "all"):
            continue
        out.append(text.strip() + "\nFilename: pool/%s\nSize: %d\nSHA256: %s\n" % (name, len(data), hashlib.sha256(data).hexdigest()))
    return "\n".join(out).encode()


def release():
    lines = ["Suite: stable", "Codename: stable", "Date: " + formatdate(usegmt=True),
             "Architectures: " + " ".join(ARCHES), "Components: main", "SHA256:"]
    for arch in ARCHES:
        index = packages(arch)
        lines.append(" %s %d main/binary-%s/Packages" % (hashlib.sha256(index).hexdigest(), len(index), arch))
    return ("\n".join(lines) + "\n").encode()


class Handler(BaseHTTPRequestHandler):
    def do_GET(self):
        path = self.path.split("?")[0]
        body = None
        if path == "/dists/stable/Release":
            body = release()
        elif path.startswith("/dists/stable/main/binary-") and path.endswith("/Packages"):
            arch = path[len("/dists/stable/main/binary-"):-len("/Packages")]
            if arch in ARCHES:
                body = packages(arch)
        elif path.startswith("/pool/") and "/" not in path[6:]:
            file = os.path.join(pool, path[6:])
            if os.path.isfile(file):
                with open(file, "rb") as f:
                    body = f.read()
        self.send_response(200 if body is not None else 404)
        body = body if body is not None else b"not found\n"
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)


server = ThreadingHTTPServer(("127.0.0.1", 0), Handler)
server.daemon_threads = True
parent = os.getppid()


def watch_parent():
    while os.getppid() == parent:
        time.sleep(1)
    server.shutdown()


threading.Thread(target=watch_parent, daemon=True).start()
with open(os.path.join(root, "port.tmp"), "w") as f:
    f.write(str(server.server_address[1]))
os.replace(os.path.join(root, "port.tmp"), os.path.join(root, "port"))
server.serve_forever()
