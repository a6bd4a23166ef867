#!/bin/sh
# Stand-in for fpcalc.exe: runs Debian's fpcalc (libchromaprint-tools 1.5.1), passing on as success its exit code 3 for the "End of file" it reports after every whole file.
{ errors=$(/usr/bin/fpcalc "$@" 2>&1 >&3 3>&-); rc=$?; } 3>&1
if [ "$rc" = 3 ] && [ "$errors" = "ERROR: Error decoding audio frame (End of file)" ]; then exit 0; fi
[ -n "$errors" ] && printf '%s\n' "$errors" >&2
exit "$rc"
