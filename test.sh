#!/usr/bin/env bash
# The test command: builds the stand-ins, the app and tests/, then runs every suite under
# xvfb-run (a fresh X server, and a fresh HOME for Mono's registry) and ends with
# "N passed, N failed"; the exit status is non-zero when anything failed.
set -u
cd "$(dirname "$0")"
if [ -z "${PICTUREDIS_XVFB:-}" ]; then
  make -s -C stubs/user32 && dotnet build -nologo -v q tests/PictureDis.Tests.csproj || { echo "build failed"; exit 1; }
  exec env PICTUREDIS_XVFB=1 xvfb-run -a -s "-screen 0 1280x800x24" "$0"
fi

export LD_LIBRARY_PATH="$PWD/stubs/user32" MONO_WINFORMS_XIM_STYLE=disabled HOME="$(mktemp -d)"
out=$(mktemp -d)
exe=src/bin/Debug/net48/PictureDis.exe
trayer --edge bottom --align right --widthtype request --height 24 > /dev/null 2>&1 &
python3 stubs/update-server/serve.py > "$out/feed" 2> /dev/null &
server=$!
trap 'kill $server 2>/dev/null' EXIT
for _ in $(seq 50); do [ -s "$out/feed" ] && break; sleep 0.1; done
feed=$(head -n 1 "$out/feed")
pass=0 fail=0

check() {   # description, command...: one PASS or FAIL line
  if "${@:2}" > /dev/null 2>&1; then echo "PASS  $1"; pass=$((pass + 1)); else echo "FAIL  $1"; fail=$((fail + 1)); fi
}

# suite NAME FILE ARGS...: runs a PASS/FAIL suite and counts its lines. A suite must end in
# "RESULT: ALL PASSED", short only of the checks this host can't run, which are named as skipped.
suite() {
  local name=$1 file=$2; shift 2
  timeout 600 "$@" > "$out/$name.log" 2>&1
  echo "=== $name"
  [ -f "$file" ] && cat "$file"
  local skipped=0 p f
  # Tests14 locks the Windows clipboard with powershell.exe, which Linux has no counterpart for.
  grep -q '^ERROR in CopyFailureKeepsEditor' "$file" 2>/dev/null && { echo "SKIP  CopyFailureKeepsEditor: needs powershell.exe"; skipped=$((skipped + 1)); }
  # Mono's X11 clipboard gives back no pictures (Clipboard.GetImage is always null there).
  grep -q '^FAIL  clipboard now holds a picture' "$file" 2>/dev/null && { echo "SKIP  clipboard now holds a picture: Mono can't read a picture back"; skipped=$((skipped + 1)); }
  p=$(grep -c '^PASS' "$file" 2>/dev/null); f=$(grep -cE '^(FAIL|ERROR)' "$file" 2>/dev/null)
  pass=$((pass + ${p:-0})); fail=$((fail + ${f:-0} - skipped))
  if ! { grep -qx "RESULT: ALL PASSED" "$file" || { [ $skipped -gt 0 ] && grep -qx "RESULT: $skipped FAILED" "$file"; }; } 2> /dev/null; then
    echo "FAIL  $name did not end in RESULT: ALL PASSED (log: $out/$name.log)"; fail=$((fail + 1))
  fi
}

suite rotate "$out/rotate.txt" mono $exe --rotate-test "$out/rotate.txt" "$out"
suite clips "$out/clips.txt" mono $exe --clips-test "$out/clips.txt"
suite v14 "$out/v14.txt" mono $exe --v14-test "$out/v14.txt"
suite redact "$out/redact.txt" mono $exe --redact-test "$out/redact.txt"
suite jobs "$out/jobs.txt" mono tests/bin/Debug/net48/PictureDis.Tests.exe "$out/jobs.txt" "$feed"

echo "=== command-line modes"
mono $exe --write-icon "$out/app.ico"
check "--write-icon writes an .ico with 6 sizes" python3 -c "import sys; d=open(sys.argv[1],'rb').read(); sys.exit(d[:6] != b'\0\0\1\0\6\0')" "$out/app.ico"
mono $exe --selftest "$out/self.png"
check "--selftest renders a 900x500 PNG" python3 -c "import sys; d=open(sys.argv[1],'rb').read(); sys.exit(d[:8] != b'\x89PNG\r\n\x1a\n' or d[16:24] != (900).to_bytes(4,'big') + (500).to_bytes(4,'big'))" "$out/self.png"
mono $exe --about-shot "$out/about.png"
check "--about-shot writes the PNG and the version details" grep -q "Version:   1.4.0" "$out/about.txt"
timeout 120 mono $exe --menu-dump "$out/menu.txt" "$out/menu.png"
check "--menu-dump lists the tray menu with clean text" grep -q "RESULT: menu text is clean" "$out/menu.txt"
mono $exe --startup-test "$out/startup.txt"
check "--startup-test turns the login start on and back off" grep -qzP 'before=False\nwhen-on=".*PictureDis.exe" /tray\nafter=False' "$out/startup.txt"
mono $exe --update-test "$out/update.txt" "$feed"
check "--update-test finds 1.5.0 on the stand-in server" grep -q "update=True" "$out/update.txt"

echo "$pass passed, $fail failed"
[ "$fail" = 0 ]
