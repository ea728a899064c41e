#!/usr/bin/env python3
"""Stand-in for crd.gov.pl, written for this project: answers proxied requests
(GET http://crd.gov.pl/<path>) with the file crd/<path> beside this script.
Start: python3 stubs/crd_server.py [port], then run the program with http_proxy=http://127.0.0.1:<port>."""
import http.server, os, sys, urllib.parse

ROOT = os.path.join(os.path.dirname(os.path.abspath(__file__)), 'crd')


class Handler(http.server.SimpleHTTPRequestHandler):
    def __init__(self, *args, **kwargs):
        super().__init__(*args, directory=ROOT, **kwargs)

    def translate_path(self, path):
        # a proxied request carries the whole address: keep only its path
        return super().translate_path(urllib.parse.urlsplit(path).path)


port = int(sys.argv[1]) if len(sys.argv) > 1 else 8765
http.server.ThreadingHTTPServer(('127.0.0.1', port), Handler).serve_forever()
