#!/bin/sh
# Linux host wiring (see README): prints a copy of Mono's system config in which kernel32.dll and
# ntdll.dll map to the stand-in library at $1 (an absolute path). A bundled program ignores its own
# .config, so the bundled updater is started with MONO_CONFIG naming this copy.
sed -e '/<dllmap dll="i:kernel32.dll">/,/<\/dllmap>/d' \
    -e "s#</configuration>#\t<dllmap dll=\"i:kernel32.dll\" target=\"$1\" />\n\t<dllmap dll=\"i:ntdll.dll\" target=\"$1\" />\n</configuration>#" \
    /etc/mono/config
