#!/usr/bin/env bash
# One-time machine setup (as root): Mono and Xvfb to run the net48 programs, and what the stand-ins
# need (a C compiler and X headers for the native ones, MariaDB, OpenSSL and curl for the cloud).
# Safe to run twice.
set -euo pipefail
cd "$(dirname "$0")/.."
export DEBIAN_FRONTEND=noninteractive
packages="mono-devel libgdiplus xvfb imagemagick xdotool gcc libx11-dev libxres-dev mariadb-server openssl ca-certificates-mono curl"
if ! dpkg -s $packages >/dev/null 2>&1; then
	apt-get update -qq
	apt-get install -y -qq $packages >/dev/null
fi
