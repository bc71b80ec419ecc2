#!/usr/bin/env python3
"""Stand-in for the update server that updater.exe (004/006) talks to.

Serves, from a folder laid out like an SD card (component folders such as navi/, data/, sectionals/),
the requests that WebUpdateConstants.txt names:
  /manifest?manver=N[&beta=1&noradar=1&highres=1]  -> the folder's manifest-vN.xml, else its manifest2.xml
                                                       (Manifest.DownloadManifestFromServer)
  /download?group=G&dir=D&file=F[&manver..&beta..]  -> the file D/F (Downloader.DownloadFile / DownloadAndUnzipFile);
                                                       a missing file answers "File not found" (the text the updater
                                                       looks for, e.g. for v9ReleaseMessage.txt)
      ...&checksum=2&filesize=1                     -> "<crc>\\r\\n<size>", the CRC as Downloader.GetFileCRC computes it
      ...&startpos=N                                -> the file from byte N (resumed download)
  /license?serial=S                                 -> always refused (403): this stand-in grants no licence.
Usage: updateserver.py --root FOLDER [--port 8765]; prints "listening on 127.0.0.1:PORT" (port 0 picks a free one).
"""
import os
import sys
from urllib.parse import urlsplit, parse_qs

sys.path.insert(0, os.path.join(os.path.dirname(os.path.abspath(__file__)), '..'))
from folderhttp import FolderHandler, serve  # noqa: E402


def file_crc(path, length_to_check=0):
    """Same sum as Downloader.GetFileCRC: 1 KB blocks summed bytewise, folded past 1e9, 32 KB skipped while > 500000 remain."""
    size = os.path.getsize(path)
    remaining = size if length_to_check <= 0 or length_to_check > size else length_to_check
    crc = 0
    with open(path, 'rb') as f:
        while remaining > 0:
            cur = min(1024, remaining)
            crc += sum(f.read(cur))
            if crc > 1000000000:
                crc -= 2000000000
            remaining -= cur
            if remaining > 500000:
                f.seek(1024 * 32, os.SEEK_CUR)
                remaining -= 1024 * 32
    return crc


class Handler(FolderHandler):
    name = 'updateserver'

    def do_GET(self):
        url = urlsplit(self.path)
        q = {k: v[-1] for k, v in parse_qs(url.query).items()}
        if url.path == '/license':
            self.send(403, b'Licence request refused.\r\n', 'text/plain')
        elif url.path == '/manifest':
            path = self.local_path('manifest-v%s.xml' % q.get('manver', ''))
            if not (path and os.path.isfile(path)):
                path = self.local_path('manifest2.xml')
            if path and os.path.isfile(path):
                with open(path, 'rb') as f:
                    self.send(200, f.read(), 'text/xml')
            else:
                self.send(404, b'no manifest\r\n', 'text/plain')
        elif url.path == '/download':
            path = self.local_path(q.get('dir', ''), q.get('file', ''))
            if not path or not os.path.isfile(path):
                self.send(200, b'File not found\r\n', 'text/plain')
            elif q.get('checksum'):
                self.send(200, ('%d\r\n%d' % (file_crc(path), os.path.getsize(path))).encode(), 'text/plain')
            else:
                start = int(q.get('startpos', '0') or 0)
                with open(path, 'rb') as f:
                    f.seek(start)
                    self.send(200, f.read())
        else:
            self.send(404, b'unknown request\r\n', 'text/plain')


if __name__ == '__main__':
    serve(Handler, 'update server stand-in', 'folder holding manifest2.xml and the component folders', 8765)
