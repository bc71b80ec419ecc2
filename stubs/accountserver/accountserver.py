#!/usr/bin/env python3
"""Stand-in for the account / subscription web service that esectional.exe (002, AccountApi.cs) talks to.

AccountApi.HttpTransport.PostJson posts (its method is the marker S4114) to AppSettings.BaseDir + VersionFolder + ...
(any path is accepted here) a form body: a prefix, then the URL-encoded JSON request. The request names its type under the request key
(ApiResponse.RequestKey) with a ServiceRequestType name. The answer is JSON with the result key
(ApiResponse.ResultKey) set to a ServiceResult name and the "_CRC" item that JsonObject.HasValidChecksum checks
(MD5 over the sorted items as JsonObject.BuildChecksumInput builds them). The keys the code builds from its hidden
string table are its markers ("S" + number): this stand-in uses them as the code's own protocol keys, no text.

Does the real work of a sign-in service, with users and user files kept in --root:
  UserExists, UserRegister, UserLogin, UserUpdate, UserPasswordReset, UserPasswordChange, UserEmailChange
  DeviceGet, DeviceRegister, DeviceUpdate, GetUserDevices
  GetUserManifest, UploadUserFile, DownloadUserFile, DeleteUserFile  (AppCore's user-file cloud sync)
  SendLog, ErrorReport                                               (appended to --root/reports.log)
Refuses every licence, subscription and purchase request (SubmitActivationCode, Subscription*, Purchase*,
Debug*): this stand-in grants no subscription, and a signed-in user has none. A device's record carries no
subscription range (the key DeviceProfile reads into its Location): the device is unpaid, with no subscription.
Usage: accountserver.py --root FOLDER [--port 0]; prints "listening on 127.0.0.1:PORT".
"""
import argparse
import base64
import hashlib
import json
import os
import re
import sys
import threading
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import unquote_plus

REQUEST_KEY = 'S254488'      # ApiResponse.RequestKey
RESULT_KEY = 'S254565'       # ApiResponse.ResultKey
CRC_SEPARATOR = 'S34939'     # JsonObject.BuildChecksumInput separator
UNKNOWN_ACCOUNT = 'S254086'  # error code AccountApi.PerformLogin reads as "no such account"
REFUSED = ('SubmitActivationCode', 'SubscriptionTransfer', 'SubscriptionAttachDevice', 'SubscriptionRemoveDevice',
           'PurchaseValidate', 'PurchaseApprove', 'DebugSetDate', 'DebugReset')
lock = threading.Lock()


def checksum(items):
    """JsonObject.BuildChecksumInput + ComputeMd5Hex: items in the order of JsonObject's SortedDictionary (ordinal
    under Mono here), "key<sep>value|" each, MD5, the 16 bytes read as ASCII (bytes above 127 become '?')."""
    text = ''.join(k + CRC_SEPARATOR + v + '|' for k, v in sorted(items.items()) if k != '_CRC')
    digest = hashlib.md5(text.encode('ascii', 'replace')).digest()
    return ''.join(chr(b) if b < 128 else '?' for b in digest)


def encode_answer(items, lists=None):
    items = dict(items)
    # An empty list reads back as an item with an empty value, which the checksum covers.
    for name in [n for n, objs in (lists or {}).items() if not objs]:
        items[name] = ''
        del lists[name]
    items['_CRC'] = checksum(items)
    parts = [json.dumps(k) + ':' + json.dumps(v) for k, v in items.items()]
    # JsonObject's reader ends an object at the closing bracket of a list, so lists go last.
    for name, objs in (lists or {}).items():
        parts.append(json.dumps(name) + ':[' + ','.join(
            '{' + ','.join(json.dumps(k) + ':' + json.dumps(v) for k, v in o.items()) + '}' for o in objs) + ']')
    # The client HTML-decodes the reply before parsing: '&' goes as a JSON escape.
    return ('{' + ','.join(parts) + '}').replace('&', '\\u0026')


def safe(name):
    return re.sub(r'[^A-Za-z0-9@._-]', '_', name or '')


class Store:
    def __init__(self, root):
        self.root = root

    def user_file(self, user):
        return os.path.join(self.root, 'users', safe(user) + '.json')

    def load_user(self, user):
        path = self.user_file(user)
        if not user or not os.path.isfile(path):
            return None
        with open(path) as f:
            return json.load(f)

    def save_user(self, user, data):
        os.makedirs(os.path.join(self.root, 'users'), exist_ok=True)
        with open(self.user_file(user), 'w') as f:
            json.dump(data, f)

    def files_dir(self, user, device, path):
        return os.path.join(self.root, 'files', safe(user), safe(device), safe(path))


class Handler(BaseHTTPRequestHandler):
    store = None

    def log_message(self, fmt, *args):
        sys.stderr.write('accountserver: ' + (fmt % args) + '\n')

    def do_POST(self):
        body = self.rfile.read(int(self.headers.get('Content-Length', '0'))).decode('latin-1')
        text = unquote_plus(body)
        text = text[text.find('{'):] if '{' in text else '{}'
        try:
            req = json.loads(text, strict=False)
        except ValueError:
            req = {}
        with lock:
            items, lists = self.answer(req.get(REQUEST_KEY, ''), req)
        data = encode_answer(items, lists).encode('latin-1')
        self.send_response(200)
        self.send_header('Content-Type', 'text/plain')
        self.send_header('Content-Length', str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    # The code names its HTTP method through its hidden string table too (AccountApi.HttpTransport
    # sets Method to that marker), so the marker is accepted as the post it stands for.
    do_S4114 = do_POST

    def answer(self, kind, req):
        st = self.store
        ok = {RESULT_KEY: 'Accepted'}
        no = {RESULT_KEY: 'Rejected'}
        user_id, key = req.get('id', ''), req.get('cfg', '')
        user = st.load_user(user_id)
        if kind in REFUSED:
            return dict(no, error='refused by the stand-in: no subscription or purchase is granted'), None
        if kind == 'UserExists':
            return (ok if user else no), None
        if kind == 'UserRegister':
            if user or not user_id:
                return no, None
            st.save_user(user_id, {'id': user_id, 'cfg': key, 'reg': req.get('reg', ''), 'devices': {}})
            return dict(ok, id=user_id), None
        if kind in ('SendLog', 'ErrorReport'):
            with open(os.path.join(st.root, 'reports.log'), 'a') as f:
                f.write(json.dumps({'type': kind, 'request': req}) + '\n')
            return ok, None
        if kind in ('DeviceGet', 'DeviceRegister', 'DeviceUpdate'):
            devices = st.load_user('_devices') or {'devices': {}}
            mac = req.get('S254846', '')
            if kind == 'DeviceGet':
                dev = devices['devices'].get(mac)
                return (dict(ok, **dev) if dev else no), None
            fields = {k: v for k, v in req.items() if k not in (REQUEST_KEY, '_CRC')}
            devices['devices'][mac] = fields
            st.save_user('_devices', devices)
            return dict(ok, **fields), None
        if kind == 'UserPasswordReset':
            return (ok if user else no), None
        # everything below needs a signed-in account
        if user is None:
            return dict(no, errorCode=UNKNOWN_ACCOUNT, error='no such account'), None
        if user['cfg'] != key:
            return dict(no, errorCode='key', error='wrong key'), None
        if kind == 'UserLogin':
            return dict(ok, id=user['id'], reg=user.get('reg', '')), None
        if kind == 'UserUpdate':
            user['reg'] = req.get('reg', user.get('reg', ''))
            st.save_user(user_id, user)
            return dict(ok, id=user['id']), None
        if kind == 'UserPasswordChange':
            user['cfg'] = req.get('S254723', key)
            st.save_user(user_id, user)
            return ok, None
        if kind == 'UserEmailChange':
            new = req.get('S254817', '')
            if not new or st.load_user(new):
                return no, None
            user['id'] = new
            st.save_user(new, user)
            os.remove(st.user_file(user_id))
            return ok, None
        device, path, name = req.get('dev', ''), req.get('path', ''), os.path.basename(req.get('name', ''))
        folder = st.files_dir(user_id, device, path)
        if kind == 'GetUserDevices':
            devs = [{'dev': d, 'upd': str(t)} for d, t in sorted(user['devices'].items())]
            return ok, {'devices': devs}
        if kind == 'GetUserManifest':
            files = []
            if os.path.isdir(folder):
                for n in sorted(os.listdir(folder)):
                    if n.endswith('.date'):
                        continue
                    p = os.path.join(folder, n)
                    files.append({'name': n, 'size': str(os.path.getsize(p)), 'date': self.read_date(p)})
            return ok, {'files': files}
        if not name:
            return no, None
        target = os.path.join(folder, name)
        if kind == 'UploadUserFile':
            data = req.get('data')
            if data is None:
                return no, None
            os.makedirs(folder, exist_ok=True)
            with open(target, 'wb') as f:
                f.write(base64.urlsafe_b64decode(data))
            with open(target + '.date', 'w') as f:
                f.write(req.get('date', '0'))
            user['devices'][device] = max(int(req.get('date', '0') or 0), int(user['devices'].get(device, 0)))
            st.save_user(user_id, user)
            return ok, None
        if kind == 'DownloadUserFile':
            if not os.path.isfile(target):
                return no, None
            with open(target, 'rb') as f:
                data = base64.urlsafe_b64encode(f.read()).decode('ascii')
            return dict(ok, data=data, date=self.read_date(target)), None
        if kind == 'DeleteUserFile':
            if not os.path.isfile(target):
                return no, None
            os.remove(target)
            if os.path.isfile(target + '.date'):
                os.remove(target + '.date')
            return ok, None
        return dict(no, error='unknown request ' + kind), None

    @staticmethod
    def read_date(path):
        try:
            with open(path + '.date') as f:
                return f.read().strip()
        except OSError:
            return '0'


def main():
    ap = argparse.ArgumentParser(description='account service stand-in')
    ap.add_argument('--root', required=True, help='folder that keeps users, devices and user files')
    ap.add_argument('--port', type=int, default=0)
    args = ap.parse_args()
    os.makedirs(args.root, exist_ok=True)
    Handler.store = Store(os.path.abspath(args.root))
    server = ThreadingHTTPServer(('127.0.0.1', args.port), Handler)
    print('listening on 127.0.0.1:%d' % server.server_address[1], flush=True)
    server.serve_forever()


if __name__ == '__main__':
    main()
