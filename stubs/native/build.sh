#!/usr/bin/env bash
# Builds the native stand-ins into build/: the Windows display DLLs beside each other, and each
# GPU driver in a folder of its own, so LD_LIBRARY_PATH picks the card (nvidia/, amd/ or neither).
set -euo pipefail
cd "$(dirname "$0")"
mkdir -p build/nvidia build/amd
cc="gcc -shared -fPIC -O2 -Wall"
$cc -o build/libuser32.so user32.c
$cc -o build/libgdi32.so gdi32.c -Lbuild -luser32 -Wl,-rpath,'$ORIGIN'
$cc -o build/libMagnification.so magnification.c
$cc -o build/nvidia/libnvapi64.so nvapi64.c -Lbuild -luser32 -lm -Wl,-rpath,'$ORIGIN/..'
$cc -o build/amd/libatiadlxx.so atiadlxx.c -Lbuild -luser32 -Wl,-rpath,'$ORIGIN/..'
