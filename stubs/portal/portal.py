#!/usr/bin/env python3
"""Stand-in for the vendor's portal (ticket.vendor.example and portal.vendor.example), for this machine only.

Usage: portal.py PORT DATA DOWNLOADS   (PORT 0 takes a free port; the first line printed names it)
It listens on 127.0.0.1 and is reached as the code's HTTP proxy (http_proxy), so it takes absolute-URI requests:
  POST /portal/service.php            form fields with Basic credentials; the record is kept as a line in
                                      DATA/ACTION.txt, answer 0|OK; without action: 1|no action
  POST /portal/file_upload.php?site=S multipart, field file: saved as DATA/S/NAME, answer 0|OK
  GET  /services/download.php?download_file=NAME   the file DOWNLOADS/NAME, 404 when it isn't there
"""
import email.parser, os, re, sys, urllib.parse
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

data, downloads = sys.argv[2], sys.argv[3]


class Portal(BaseHTTPRequestHandler):
    def answer(self, code, body):
        self.send_response(code)
        self.send_header('Content-Length', str(len(body)))
        self.end_headers()
        self.wfile.write(body)

    def do_GET(self):
        url = urllib.parse.urlsplit(self.path)
        name = os.path.basename(urllib.parse.parse_qs(url.query).get('download_file', [''])[0])
        path = os.path.join(downloads, name)
        if url.path != '/services/download.php' or not name or not os.path.isfile(path):
            return self.answer(404, b'not found')
        with open(path, 'rb') as f:
            self.answer(200, f.read())

    def do_POST(self):
        url = urllib.parse.urlsplit(self.path)
        body = self.rfile.read(int(self.headers.get('Content-Length', 0)))
        if url.path == '/portal/service.php':
            if not self.headers.get('Authorization', '').startswith('Basic '):
                return self.answer(401, b'2|no credentials')
            fields = urllib.parse.parse_qs(body.decode(), keep_blank_values=True)
            if 'action' not in fields:
                return self.answer(200, b'1|no action')
            with open(os.path.join(data, os.path.basename(fields['action'][0]) + '.txt'), 'a') as f:
                f.write(body.decode() + '\n')
            return self.answer(200, b'0|OK')
        if url.path == '/portal/file_upload.php':
            site = os.path.basename(urllib.parse.parse_qs(url.query).get('site', ['unknown'])[0])
            head = b'Content-Type: ' + self.headers['Content-Type'].encode() + b'\r\n\r\n'
            message = email.parser.BytesParser().parsebytes(head + body)
            for part in message.get_payload():
                disposition = part.get('Content-Disposition', '')
                if re.search(r'\bname="?file\b', disposition):
                    os.makedirs(os.path.join(data, site), exist_ok=True)
                    name = os.path.basename(re.search(r'filename="([^"]*)"', disposition).group(1))
                    with open(os.path.join(data, site, name), 'wb') as f:
                        f.write(part.get_payload(decode=True))
                    return self.answer(200, b'0|OK')
            return self.answer(200, b'3|no file')
        self.answer(404, b'not found')


os.makedirs(data, exist_ok=True)
server = ThreadingHTTPServer(('127.0.0.1', int(sys.argv[1])), Portal)
print('portal listening on', server.server_address[1], flush=True)
server.serve_forever()
