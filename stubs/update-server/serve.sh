#!/usr/bin/env bash
# Stand-in for the update server, which cannot be had here: serves this folder over HTTP on
# 127.0.0.1 with python3's http.server. Usage: serve.sh [port] (8765 unless one is given).
cd "$(dirname "$0")" && exec python3 -m http.server "${1:-8765}" --bind 127.0.0.1
