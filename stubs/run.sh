#!/usr/bin/env bash
# Starts SelsaRa here with its stand-ins: installs what the program needs from Debian, points ALSA's default
# output at the null device (the audio stand-in), plugs the card stand-in (stubs/card.sh) and runs the program,
# under xvfb-run when there is no display. Extra arguments go to the program (e.g. --fake-update).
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

dotnet build "$root/src/SelsaRa.App.csproj" -c Debug -v q -nologo
app="$root/src/bin/Debug/net10.0/SelsaRa.App.dll"
if [ -n "${DISPLAY:-}" ]; then
  exec dotnet "$app" "$@"
else
  exec xvfb-run -a -s "-screen 0 1600x1000x24" dotnet "$app" "$@"
fi
