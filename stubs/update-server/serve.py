#!/usr/bin/env python3
"""Stand-in for the PictureDis update server (not the real one).

Serves this folder (update.txt, the feed: version= and page= lines) on 127.0.0.1 with Python's
http.server, and points this user's PictureDis at it by writing the HKCU\\Software\\PictureDis
value UpdateFeed into Mono's registry store (~/.mono/registry).

Usage: serve.py [PORT]     PORT 0 or none picks a free port; the feed's URL is printed first.
"""
import functools, http.server, os, sys
from xml.etree import ElementTree as ET

here = os.path.dirname(os.path.abspath(__file__))
handler = functools.partial(http.server.SimpleHTTPRequestHandler, directory=here)
server = http.server.ThreadingHTTPServer(("127.0.0.1", int(sys.argv[1]) if len(sys.argv) > 1 else 0), handler)
feed = "http://127.0.0.1:%d/update.txt" % server.server_address[1]

key = os.path.expanduser("~/.mono/registry/CurrentUser/software/picturedis")
os.makedirs(key, exist_ok=True)
path = os.path.join(key, "values.xml")
root = ET.parse(path).getroot() if os.path.exists(path) else ET.Element("values")
for v in root.findall("value[@name='UpdateFeed']"):
    root.remove(v)
ET.SubElement(root, "value", name="UpdateFeed", type="string").text = feed
ET.ElementTree(root).write(path)

print(feed, flush=True)
server.serve_forever()
