#!/usr/bin/env python3
"""Stand-in for the flight-plan filing service that esectional.exe (002, FlightPlan.Filing in FlightPlan.Filing.cs,
FlightPlanFiling.cs, FlightPlanFilingModule.cs) talks to. FlightPlan.Filing.BaseURL_LM (direct) and BaseURL_APProxy
(proxy: ?method=M&isPost=..&timeout=..) point here. Answers are the JSON the code reads (FlightPlan.Filing.Response:
"success", "flightid", "version", "error").
  POST file/plan                 -> a new flight id (F1, F2, ...), version 1
  POST <id>/amend, <id>/activate -> the next version of a filed plan
  POST <id><anything else>       -> the plan is closed or cancelled (the code names those two requests by markers)
  POST the briefing request      -> a briefing composed from the filed plan the request's plan text belongs to, as
                                    plain text under the reply key FetchBriefing reads; refused when no open filed
                                    plan matches
  any other request              -> success with no content (e.g. the briefing summary request)
A request on an unknown or already closed flight answers success false with an error text.
The briefing request's method, its reply key and the marker it appends to the plan text are the code's hidden-string
markers ("S" + number), used here as the code's own protocol names. The briefing text is what Briefing.ParseSections
reads: sections, each a header line beginning with "-" whose caption runs from its tenth character to the next "-",
then the section's text lines. The plan text (FlightPlan.Filing.GetBaseDataString) carries the route after "/R " and,
in its "-D" remarks, a departure ("DEP x") and destination ("DEST y") that are not US airport codes; those are
briefed, the others don't reach this stand-in.
Usage: filingserver.py [--port 0]; prints "listening on 127.0.0.1:PORT".
"""
import argparse
import json
import sys
import threading
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import urlsplit, parse_qs, unquote_plus

BRIEFING = 'S61247'         # the briefing request's method (FlightPlan.Filing.FetchBriefing)
BRIEFING_REPLY = 'S61214'   # the key FetchBriefing reads the briefing text from
BRIEFING_SUFFIX = 'S60437'  # what the briefing request appends to the plan text
AMENDED = '&lorriroEFB_version='  # an amendment's body: the version key, then the plan text
lock = threading.Lock()
flights = {}


def header(caption):
    return '-' * 9 + caption + '-'


def briefing(base):
    """The briefing of the open filed plan whose text begins with base, or None."""
    plan = next((p for p in flights.values() if p['state'] != 'ended' and p['body'].startswith(base)), None)
    if plan is None:
        return None
    text = plan['body'][:len(base)]
    route, _, remarks = text.partition('/R ')[2].partition('-D')
    lines = [header('ROUTE'), route.strip()]
    for item in remarks.split('///'):
        kind, _, point = item.strip('/').partition(' ')
        if kind in ('DEP', 'DEST') and point:
            lines += [header(('DEPARTURE ' if kind == 'DEP' else 'DESTINATION ') + point), kind + ' ' + point]
    return '\n'.join(lines) + '\n'


def answer(method, body):
    method = unquote_plus(method).lstrip('/')
    with lock:
        if method == 'file/plan':
            fid = 'F%d' % (len(flights) + 1)
            flights[fid] = {'version': 1, 'state': 'proposed', 'body': body}
            return {'success': 'true', 'flightid': fid, 'version': '1'}
        if method == BRIEFING:
            text = briefing(body[:-len(BRIEFING_SUFFIX)] if body.endswith(BRIEFING_SUFFIX) else body)
            if text is None:
                return {'success': 'false', 'error': 'no open filed plan matches the briefing request'}
            return {'success': 'true', BRIEFING_REPLY: text}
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
            plan['body'] = body.partition(AMENDED)[2] if rest == '/amend' else plan['body']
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
