#!/usr/bin/env python3
"""Stand-in for the data-update and weather download servers that esectional.exe (002) talks to
(DataUpdateManager / Manifest / WebDownloader; the winds and radar downloads of Winds.cs and Radar.cs).

The code builds its URLs from its settings (AppSettings, overridable by the settings file next to the exe that
AppSettings.LoadUpdateCfg reads); the settings point here with these templates (the code appends its suffixes):
  manifest:  http://127.0.0.1:PORT/manifest?v=                                   (AppSettings.ProcessFile)
  files:     http://127.0.0.1:PORT/file?dir=<dir>&file=<relative path>&group=<group>&v=   (AppSettings.OverrideFile;
             <dir>, <relative path>, <group> are the placeholders DataUpdateManager.DownloadFile replaces)
Serves from --root:
  /manifest?...            -> manifest.xml of the root, zipped (Manifest.DownloadManifestFromServer unzips it)
  /file?dir=D&file=F&...   -> the file D/F; when the URL ends in ".txt" (WebDownloader.DownloadChecksum) the file's
                              checksum as WebDownloader.ComputeFileChecksum computes it
  any other path           -> the file at that path under the root (the winds and radar files: Winds.DownloadURL
                              and Radar.Client.DownloadURL point at http://127.0.0.1:PORT/...)
Usage: dataserver.py --root FOLDER [--port 0]; prints "listening on 127.0.0.1:PORT".
"""
import io
import os
import zipfile
import sys
from urllib.parse import urlsplit, parse_qs

sys.path.insert(0, os.path.join(os.path.dirname(os.path.abspath(__file__)), '..'))
from folderhttp import FolderHandler, serve  # noqa: E402


def checksum(path):
    """WebDownloader.ComputeFileChecksum: bytes summed in 1 KB blocks, folded by 2e9 past 1e9 after each block."""
    total = 0
    with open(path, 'rb') as f:
        while True:
            block = f.read(1024)
            if not block:
                break
            total += sum(block)
            if total > 1000000000:
                total -= 2000000000
    return total


class Handler(FolderHandler):
    name = 'dataserver'

    def do_GET(self):
        url = urlsplit(self.path)
        q = {k: v[-1] for k, v in parse_qs(url.query).items()}
        if url.path == '/manifest':
            path = self.local_path('manifest.xml')
            if not (path and os.path.isfile(path)):
                self.send(404, b'no manifest\r\n', 'text/plain')
                return
            buf = io.BytesIO()
            with zipfile.ZipFile(buf, 'w', zipfile.ZIP_DEFLATED) as z:
                z.write(path, 'manifest.xml')
            self.send(200, buf.getvalue(), 'application/zip')
        elif url.path == '/file':
            path = self.local_path(q.get('dir', ''), q.get('file', ''))
            if not path or not os.path.isfile(path):
                self.send(404, b'File not found\r\n', 'text/plain')
            elif self.path.endswith('.txt'):
                self.send(200, str(checksum(path)).encode(), 'text/plain')
            else:
                with open(path, 'rb') as f:
                    self.send(200, f.read())
        else:
            path = self.local_path(url.path)
            if path and os.path.isfile(path):
                with open(path, 'rb') as f:
                    self.send(200, f.read())
            else:
                self.send(404, b'File not found\r\n', 'text/plain')


if __name__ == '__main__':
    serve(Handler, 'data-update server stand-in', 'folder holding manifest.xml and the component folders', 0)
