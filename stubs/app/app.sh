#!/bin/sh
# Stand-in for the product's main program, the host program that assist-updater restarts
# (plan.exePath); the real one can't be had here. It records each start, one line of its arguments,
# in app.starts beside itself. Started with "--boot-ok <path> <applyId> <fp>" it writes the boot
# marker {"applyId": ..., "fp": ...} to <path> and stays up a moment, as a booted program does;
# started any other way it exits without writing one.
echo "$*" >> "$(dirname "$0")/app.starts"
if [ "$1" = "--boot-ok" ]; then
  printf '{"applyId":"%s","fp":"%s"}' "$3" "$4" > "$2.tmp" && mv "$2.tmp" "$2"
  sleep 2
fi
