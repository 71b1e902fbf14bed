#!/usr/bin/env bash
# Starts SelsaRa here with its stand-ins: installs what the program needs from Debian, points ALSA's default
# output at the null device (the audio stand-in), plugs the card stand-in (stubs/card.sh) and runs the program,
# under xvfb-run when there is no display. Extra arguments go to the program (e.g. --fake-update).
# Unless SELSARA_SERVER_URL is set, it also starts the web stand-in (stubs/server.py, port $SELSARA_STUB_PORT or 8765).
# --with-remote (or SELSARA_REMOTE=1) starts the program through the stand-in remote's launcher (stubs/RemoteStandIn);
# SELSARA_REMOTE_MODE=Silent or WrongCrc makes that remote misbehave.
set -euo pipefail
here=$(cd "$(dirname "$0")" && pwd)
root=$(dirname "$here")

need=()
command -v xvfb-run >/dev/null || need+=(xvfb xauth)
[ -e /usr/lib/x86_64-linux-gnu/libgtk-3.so.0 ] || [ -e /usr/lib/aarch64-linux-gnu/libgtk-3.so.0 ] || need+=(libgtk-3-0)
[ -e /usr/share/alsa/alsa.conf ] || need+=(libasound2)
if [ ${#need[@]} -gt 0 ]; then
  apt-get update -qq && DEBIAN_FRONTEND=noninteractive apt-get install -y -qq "${need[@]}" >/dev/null
fi

mkdir -p "$HOME/Documents"
# Audio stand-in: the default PCM discards what it is given.
printf 'pcm.!default { type null }\nctl.!default { type hw card 0 }\n' > "$HOME/.asoundrc"
export GSETTINGS_BACKEND=memory

"$here/card.sh" plug "${SELSARA_CARD_MODEL:-X360}"

if [ -z "${SELSARA_SERVER_URL:-}" ]; then
  port=${SELSARA_STUB_PORT:-8765}
  python3 "$here/server.py" "$port" > "${TMPDIR:-/tmp}/selsara-server.log" 2>&1 &
  server=$!
  trap 'kill $server 2>/dev/null' EXIT
  export SELSARA_SERVER_URL=http://127.0.0.1:$port
  for _ in $(seq 100); do (exec 3<>"/dev/tcp/127.0.0.1/$port") 2>/dev/null && break; sleep 0.1; done
fi

remote=${SELSARA_REMOTE:-0}
args=()
for a in "$@"; do if [ "$a" = --with-remote ]; then remote=1; else args+=("$a"); fi; done
if [ "$remote" = 1 ]; then
  dotnet build "$here/RemoteStandIn/RemoteStandIn.csproj" -c Debug -v q -nologo
  app="$here/RemoteStandIn/bin/Debug/net10.0/RemoteStandIn.dll"
else
  dotnet build "$root/src/SelsaRa.App.csproj" -c Debug -v q -nologo
  app="$root/src/bin/Debug/net10.0/SelsaRa.App.dll"
fi
if [ -n "${DISPLAY:-}" ]; then
  dotnet "$app" "${args[@]}"
else
  xvfb-run -a -s "-screen 0 1600x1000x24" dotnet "$app" "${args[@]}"
fi
