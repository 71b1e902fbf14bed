#!/usr/bin/env bash
# Stand-in for the unit's SD card (a device): a small tmpfs mounted at /media/<MODEL>, filled with a generated
# sample card. On Linux a drive's volume label is its mount path, so the program finds it by the model in the path.
#   stubs/card.sh plug [X360|X48]     mount and fill (runs as root)
#   stubs/card.sh unplug [X360|X48]   unmount (the unit is unplugged)
#   stubs/card.sh plug XWAVE|TX2000   the same for an older unit (numbered sounds, categories.txt) or the remote's drive (sound.db)
set -euo pipefail
action=${1:-plug}
model=${2:-X360}
mnt=/media/$model
case "$action" in
  plug)
    mkdir -p "$mnt"
    if mountpoint -q "$mnt"; then python3 "$(dirname "$0")/make_card.py" "$mnt" "$model"; else
      # filled before it appears at $mnt, so the program never sees a half-written card
      fill=$(mktemp -d); mount -t tmpfs -o size=256m tmpfs "$fill"
      python3 "$(dirname "$0")/make_card.py" "$fill" "$model"; mount --move "$fill" "$mnt"; rmdir "$fill"
    fi
    echo "card $model plugged at $mnt" ;;
  unplug)
    umount "$mnt" && echo "card $model unplugged" ;;
  *) echo "usage: $0 plug|unplug [X360|X48|XWAVE|TX2000]" >&2; exit 2 ;;
esac
