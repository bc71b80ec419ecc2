"""What the folder-serving stand-in servers (updateserver, dataserver) share: a request handler that answers
from a root folder, and the start-up that binds it to 127.0.0.1 and prints the port."""
import argparse
import os
import sys
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer


class FolderHandler(BaseHTTPRequestHandler):
    root = '.'
    name = 'server'

    def log_message(self, fmt, *args):
        sys.stderr.write(self.name + ': ' + (fmt % args) + '\n')

    def send(self, code, body, ctype='application/octet-stream'):
        self.send_response(code)
        self.send_header('Content-Type', ctype)
        self.send_header('Content-Length', str(len(body)))
        self.end_headers()
        self.wfile.write(body)

    def local_path(self, *parts):
        path = os.path.realpath(os.path.join(self.root, *[p.replace('\\', '/').lstrip('/') for p in parts]))
        if not path.startswith(os.path.realpath(self.root) + os.sep):
            return None
        return path


def serve(handler, description, root_help, default_port):
    ap = argparse.ArgumentParser(description=description)
    ap.add_argument('--root', required=True, help=root_help)
    ap.add_argument('--port', type=int, default=default_port)
    args = ap.parse_args()
    handler.root = os.path.abspath(args.root)
    server = ThreadingHTTPServer(('127.0.0.1', args.port), handler)
    print('listening on 127.0.0.1:%d' % server.server_address[1], flush=True)
    server.serve_forever()
