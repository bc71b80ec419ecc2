#!/usr/bin/env python3
"""Stand-in for the flight-plan filing service that esectional.exe (002, FlightPlan.Filing in FlightPlan.15.cs,
FlightPlanFiling.cs, FlightPlanFilingModule.cs) talks to. FlightPlan.Filing.BaseURL_LM (direct) and BaseURL_APProxy
(proxy: ?method=M&isPost=..&timeout=..) point here. Answers are the JSON the code reads (FlightPlan.Filing.Response:
"success", "flightid", "version", "error").
  POST file/plan                 -> a new flight id (F1, F2, ...), version 1
  POST <id>/amend, <id>/activate -> the next version of a filed plan
  POST <id><anything else>       -> the plan is closed or cancelled (the code names those two requests by markers)
  any other request              -> success with no content (e.g. the briefing requests)
A request on an unknown or already closed flight answers success false with an error text.
Usage: filingserver.py [--port 0]; prints "listening on 127.0.0.1:PORT".
"""
import argparse
import json
import sys
import threading
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import urlsplit, parse_qs, unquote_plus

lock = threading.Lock()
flights = {}


def answer(method, body):
    method = unquote_plus(method).lstrip('/')
    with lock:
        if method == 'file/plan':
            fid = 'F%d' % (len(flights) + 1)
            flights[fid] = {'version': 1, 'state': 'proposed', 'body': body}
            return {'success': 'true', 'flightid': fid, 'version': '1'}
        fid = next((f for f in sorted(flights, key=len, reverse=True) if method.startswith(f)), None)
        if fid is None:
            if method and method[0] == 'F' and method[1:2].isdigit():
                return {'success': 'false', 'error': 'no such flight'}
            return {'success': 'true'}
        plan = flights[fid]
        if plan['state'] == 'ended':
            return {'success': 'false', 'error': 'flight plan already closed'}
        rest = method[len(fid):]
        if rest in ('/amend', '/activate'):
            plan['version'] += 1
            plan['state'] = 'active' if rest == '/activate' else plan['state']
            return {'success': 'true', 'version': str(plan['version'])}
        plan['state'] = 'ended'
        return {'success': 'true'}


class Handler(BaseHTTPRequestHandler):
    def log_message(self, fmt, *args):
        sys.stderr.write('filingserver: ' + (fmt % args) + '\n')

    def reply(self, method, body):
        data = json.dumps(answer(method, body), separators=(',', ':')).encode()
        self.send_response(200)
        self.send_header('Content-Type', 'application/json')
        self.send_header('Content-Length', str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def request_method(self):
        url = urlsplit(self.path)
        q = parse_qs(url.query)
        return (q['method'][-1] if 'method' in q else url.path), q

    def do_POST(self):
        body = self.rfile.read(int(self.headers.get('Content-Length', '0'))).decode('utf-8', 'replace')
        method, _ = self.request_method()
        self.reply(method, body)

    def do_GET(self):
        method, q = self.request_method()
        self.reply(method, q.get('json', [''])[-1])


def main():
    ap = argparse.ArgumentParser(description='flight-plan filing service stand-in')
    ap.add_argument('--port', type=int, default=0)
    args = ap.parse_args()
    server = ThreadingHTTPServer(('127.0.0.1', args.port), Handler)
    print('listening on 127.0.0.1:%d' % server.server_address[1], flush=True)
    server.serve_forever()


if __name__ == '__main__':
    main()
