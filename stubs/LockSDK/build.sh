#!/bin/sh
# Builds the LockSDK stand-in into the output folder $1 under the names the services' DllImports
# resolve to here: "Libraries\LockSDK.dll.so" (Dekkson) and "Libraries\deluns\LockSDK.dll.so"
# (Deluns), each one file whose name holds the backslashes.
set -e
gcc -shared -fPIC -o "$1/Libraries\\LockSDK.dll.so" "$(dirname "$0")/locksdk.c"
cp "$1/Libraries\\LockSDK.dll.so" "$1/Libraries\\deluns\\LockSDK.dll.so"
