#!/usr/bin/env bash
# Stand-ins for the Windows desktop and Best Practice (as root; safe to run twice). It builds the
# native stand-ins for user32.dll and mpr.dll (stubs/native) into stubs/.run, which the start
# commands put on LD_LIBRARY_PATH; makes the registry key that every Windows has and Mono lacks
# (HKLM\SOFTWARE\Microsoft\Windows\CurrentVersion\Run); makes "stubs/.run/Best Practice", a copy of
# mono-sgen under Best Practice's process name, and installs the Best Practice stand-in
# (stubs/BestPractice). With arguments (id first last yyyy-MM-dd|- sex) it opens that patient in
# Best Practice, and links that patient's Cube page (on the Cube stand-in at 127.0.0.2) to the
# browser stand-in, stubs/bin/xdg-open (see there why).
set -euo pipefail
cd "$(dirname "$0")"
run="$PWD/.run"
mkdir -p "$run"
gcc -shared -fPIC -o "$run/libuser32.so" native/user32.c -lX11 -lXRes
gcc -shared -fPIC -o "$run/libmpr.so" native/mpr.c
mkdir -p /etc/mono/registry/LocalMachine/software/microsoft/windows/currentversion/run
[ -x "$run/Best Practice" ] || cp /usr/bin/mono-sgen "$run/Best Practice"
[ -f "$run/BestPractice/Best Practice.exe" ] || dotnet build BestPractice -v q -nologo >/dev/null
"$run/Best Practice" "$run/BestPractice/Best Practice.exe" install "$run/BestPractice"
if [ $# -eq 5 ]; then
	pkill -f "Best Practice.exe" && sleep 0.5 || true
	rm -f /tmp/CoreFxPipe_BestPracticeUIA
	mkdir -p "$run/browser/http:/127.0.0.2/patientext"
	ln -sf "$PWD/bin/xdg-open" "$run/browser/http:/127.0.0.2/patientext/$1"
	nohup "$run/Best Practice" "$run/BestPractice/Best Practice.exe" "$@" > "$run/bestpractice.log" 2>&1 &
	for i in $(seq 30); do [ -S /tmp/CoreFxPipe_BestPracticeUIA ] && break; sleep 0.5; done
fi
