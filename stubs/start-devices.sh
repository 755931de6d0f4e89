#!/usr/bin/env bash
# Stand-ins for the devices (as root; safe to run twice). The Heine Cube: its share is the folder
# /127.0.0.2/GDTin (\\127.0.0.2\GDTin under MONO_IOMAP; CubeServer 127.0.0.2 is this machine) and
# its web page is cube_standin.py on 127.0.0.2:80. The microDERM: MD4.exe (stubs/MicroDerm)
# installed in stubs/.run/MicroDermApp with its import folder stubs/.run/MicroDermImport.
set -euo pipefail
cd "$(dirname "$0")"
run="$PWD/.run"
mkdir -p "$run" /127.0.0.2/GDTin
if ! curl -s -o /dev/null http://127.0.0.2/; then
	nohup python3 cube_standin.py 127.0.0.2 /127.0.0.2/GDTin > "$run/cube.log" 2>&1 &
	for i in $(seq 20); do curl -s -o /dev/null http://127.0.0.2/ && break; sleep 0.5; done
fi
[ -f "$run/MicroDerm/MD4.exe" ] || dotnet build MicroDerm -v q -nologo >/dev/null
mono "$run/MicroDerm/MD4.exe" install "$run/MicroDermApp" "$run/MicroDermImport"
