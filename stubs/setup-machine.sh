#!/usr/bin/env bash
# One-time machine setup (as root): Mono and Xvfb to run the net48 programs, and the stand-ins.
# Safe to run twice.
set -euo pipefail
cd "$(dirname "$0")/.."
export DEBIAN_FRONTEND=noninteractive
if ! command -v mono >/dev/null || ! command -v xvfb-run >/dev/null; then
	apt-get update -qq
	apt-get install -y -qq mono-devel libgdiplus xvfb imagemagick xdotool >/dev/null
fi
