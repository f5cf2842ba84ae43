#!/bin/sh
# Stand-in for the AlroNo patch server, which can't be had here: serves patch/ (manifest.json and files/) over HTTP on 127.0.0.1:8080.
cd "$(dirname "$0")" && exec python3 -m http.server 8080 --bind 127.0.0.1
