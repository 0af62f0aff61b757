#!/bin/sh
# Stand-in for the desktop app that the updater replaces and relaunches (the real app is a Windows
# desktop program, not rebuilt here). It appends the arguments it got and its working folder to
# started.txt beside itself, so that a relaunch can be seen.
echo "args: $* | folder: $(pwd)" >> "$(dirname "$0")/started.txt"
