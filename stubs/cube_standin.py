#!/usr/bin/env python3
"""Stand-in for the Heine Cube's web page (it can't be had here): serves
http://<server>/patientext/<ID> from the export.gdt in the Cube's share: a page with the patient
that file holds, or 404 when it holds another patient or none.
Usage: cube_standin.py <address to listen on> <share folder>"""
import html, http.server, os, sys

address, share = sys.argv[1], sys.argv[2]
NAMES = {'3000': 'Patient ID', '3101': 'Last name', '3102': 'First name', '3103': 'Birth date', '3110': 'Sex', '3622': 'Height', '3623': 'Weight'}

def read_gdt(path):
    fields = {}
    with open(path, encoding='latin-1', newline='') as f:
        for line in f.read().split('\r\n'):
            if len(line) >= 7:
                fields[line[3:7]] = line[7:]
    return fields

class Handler(http.server.BaseHTTPRequestHandler):
    def do_GET(self):
        parts = self.path.strip('/').split('/')
        path = os.path.join(share, 'export.gdt')
        fields = read_gdt(path) if os.path.exists(path) else {}
        if len(parts) != 2 or parts[0] != 'patientext' or fields.get('3000') != parts[1]:
            self.send_error(404, 'No such patient')
            return
        rows = ''.join(f'<tr><td>{NAMES[k]}</td><td>{html.escape(v)}</td></tr>\n' for k, v in fields.items() if k in NAMES)
        body = f'<html><body><h1>Heine Cube: patient {html.escape(parts[1])}</h1>\n<table>\n{rows}</table></body></html>'.encode()
        self.send_response(200)
        self.send_header('Content-Type', 'text/html; charset=utf-8')
        self.send_header('Content-Length', str(len(body)))
        self.end_headers()
        self.wfile.write(body)

http.server.HTTPServer((address, 80), Handler).serve_forever()
