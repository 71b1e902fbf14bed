#!/usr/bin/env python3
"""Stand-in for the unit's SD card: fills a folder with a small sample card (sounds, playlist, scripts, settings).

Usage: make_card.py <card root> [label]. Label XWAVE (any older unit's) gives that unit's storage instead: numbered
sounds `001 Name.wav` and a categories.txt in Sounds/; TX2000 gives the remote's drive: sound.db, the card's
OrderedList.txt as the remote keeps it after a sync. Sound files are generated here, at run time: short 16-bit mono sine WAVs,
and .xfp files (a WAV with every byte's two nibbles swapped).
"""
import math, os, struct, sys

def wav(freq, seconds=1.0, rate=44100):
    n = int(rate * seconds)
    data = b"".join(struct.pack("<h", int(12000 * math.sin(2 * math.pi * freq * i / rate))) for i in range(n))
    fmt = struct.pack("<HHIIHH", 1, 1, rate, rate * 2, 2, 16)
    return (b"RIFF" + struct.pack("<I", 4 + 8 + len(fmt) + 8 + len(data)) + b"WAVE"
            + b"fmt " + struct.pack("<I", len(fmt)) + fmt + b"data" + struct.pack("<I", len(data)) + data)

def xfp(data):
    return bytes(((b & 0x0F) << 4) | (b >> 4) for b in data)

root = sys.argv[1]
label = sys.argv[2] if len(sys.argv) > 2 else "X360"
playlist = "Coyote\n\tHowls\n\t\tLone Howl.wav\n\t\tPup Distress.wav\n\tBarks\n\t\tChallenge Bark.xfp\nPrey\n\tRabbit\n\t\tCottontail Distress.wav\n"
numbers = iter(range(1, 1000))
ordered = "".join(line + (f",{next(numbers)}" if line.endswith((".wav", ".xfp")) else "") + "\r\n" for line in playlist.splitlines())
if label == "TX2000":
    with open(os.path.join(root, "sound.db"), "wb") as f:
        f.write(ordered.encode("latin-1"))
    sys.exit()
if label not in ("X360", "X48"):
    os.makedirs(os.path.join(root, "Sounds"), exist_ok=True)
    for i, (name, freq) in enumerate([("Coyote Howl", 440), ("Coyote Pup", 660), ("Rabbit Squeal", 880), ("Crow Call", 990)], 1):
        with open(os.path.join(root, "Sounds", f"{i:03d} {name}.wav"), "wb") as f:
            f.write(wav(freq, 0.5))
    with open(os.path.join(root, "Sounds", "categories.txt"), "wb") as f:
        f.write(b"COYOTE\r\n000\r\n001\r\nPREY\r\n002\r\n")
    sys.exit()
sounds = {
    ("Coyote", "Howls", "Lone Howl.wav"): 440,
    ("Coyote", "Howls", "Pup Distress.wav"): 660,
    ("Coyote", "Barks", "Challenge Bark.xfp"): 550,
    ("Prey", "Rabbit", "Cottontail Distress.wav"): 880,
    ("Prey", "Birds", "Woodpecker.xfp"): 990,
}
for (cat, sub, name), freq in sounds.items():
    folder = os.path.join(root, "Sounds", cat, sub)
    os.makedirs(folder, exist_ok=True)
    data = wav(freq)
    with open(os.path.join(folder, name), "wb") as f:
        f.write(xfp(data) if name.endswith(".xfp") else data)

with open(os.path.join(root, "Sounds", "PlayList.txt"), "wb") as f:
    f.write(playlist.replace("\n", "\r\n").encode("latin-1"))
with open(os.path.join(root, "Sounds", "OrderedList.txt"), "wb") as f:  # written by the unit from the playlist
    f.write(ordered.encode("latin-1"))

scripts = {
    "Howl Sequence.ph": ['SELECT_SOUND S1 "Sounds\\Coyote\\Howls\\Lone Howl.wav"', "PLAY S1", "WAIT_SECONDS 5", "STOP S1", "END"],
    "Distress Mix.ph": ['SELECT_SOUND S1 "Sounds\\Prey\\Rabbit\\Cottontail Distress.wav"',
                        'SELECT_SOUND S2 "Sounds\\Coyote\\Barks\\Challenge Bark.xfp"',
                        "VOLUME S1 25", "PLAY S1", "WAIT_SECONDS 3", "PLAY S2", "WAIT_SECONDS 2", "END"],
}
os.makedirs(os.path.join(root, "SOLRANEX"), exist_ok=True)
for name, lines in scripts.items():
    with open(os.path.join(root, "SOLRANEX", name), "wb") as f:
        f.write("\r\n".join(lines).encode("latin-1") + b"\r\n")

os.makedirs(os.path.join(root, "settings"), exist_ok=True)
with open(os.path.join(root, "settings", "settings.dat"), "wb") as f:
    f.write(b"ADDR 5\r\nCONTRST 5\r\nBCKLGHT 2\r\nFLLSTFMT 0\r\nLANG 0\r\nVOLLMT 0\r\nBATTYPE 2\r\nAOFFINDX 1\r\n")
