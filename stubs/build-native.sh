#!/bin/sh
# Builds the native stand-ins with gcc and places them beside PataxWrapper.exe in the folder $1.
set -e
stubs=$(dirname "$0")
mkdir -p "$1/PataxExe"
gcc -O2 -o "$1/PataxExe/pataxStarter.exe" "$stubs/Patax/pataxStarter.c"
gcc -O2 -o "$1/PataxExe/patax.exe" "$stubs/Patax/patax.c"
gcc -O2 -shared -fPIC -pthread -o "$1/libKernel32.so" "$stubs/Kernel32/kernel32.c"
