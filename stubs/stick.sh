#!/bin/sh
# Stand-in for plugging in the USB stick: as root, in a private mount namespace, mounts FOLDER where Linux
# mounts a stick labelled "FENBEDEX DMS" and runs the built program there.
exec unshare -m sh -c 'mkdir -p "/media/FENBEDEX DMS" && mount --bind "$1" "/media/FENBEDEX DMS" && cd "/media/FENBEDEX DMS" && MONO_IOMAP=all exec mono "$2"' \
    sh "$(realpath "$1")" "$(dirname "$(realpath "$0")")/../src/bin/Debug/net48/AutoUpdateUSB.exe"
