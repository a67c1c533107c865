#!/usr/bin/env bash
# Builds the plain stand-ins for the native libraries (stubs/garmeza_media, stubs/garmeza_speech)
# into the folder given, where the window loads them from: beside "GARMEZA GUI.dll"
# (DllImport("garmeza_media") looks there for libgarmeza_media.so; SpeechEngine looks there
# for libgarmeza_speech.so).
# Usage: stubs/build-native.sh OUTDIR
set -euo pipefail
out=${1:?usage: stubs/build-native.sh OUTDIR}
here=$(dirname "$(readlink -f "$0")")
mkdir -p "$out"
gcc -shared -fPIC -O2 -Wall -o "$out/libgarmeza_media.so" "$here/garmeza_media/garmeza_media.c" -lm
gcc -shared -fPIC -O2 -Wall -o "$out/libgarmeza_speech.so" "$here/garmeza_speech/garmeza_speech.c"
