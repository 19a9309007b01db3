#!/bin/sh
# Builds the C stand-ins for the Windows DLLs that SolviDor P/Invokes (Mono on Linux) into OUTDIR,
# under the names Mono probes (libX.dll.so), and links libwinsqlite3.dll.so to Debian's libsqlite3.
# Usage: stubs/native/build.sh OUTDIR
# Run with LD_LIBRARY_PATH=OUTDIR and MONO_CONFIG=OUTDIR/mono.config: Mono's own /etc/mono/config
# maps every kernel32.dll import into the runtime itself; OUTDIR/mono.config is a copy of it that
# sends kernel32.dll to libkernel32.dll.so instead.
set -eu
out=${1:?usage: build.sh OUTDIR}
src=$(cd "$(dirname "$0")" && pwd)
mkdir -p "$out"
for lib in cldapi advapi32 kernel32 user32 shell32 shcore dwmapi ole32; do
    target="$out/lib$lib.dll.so"
    # rebuild only when the source or the shared header is newer
    if [ ! -e "$target" ] || [ "$src/$lib.c" -nt "$target" ] || [ "$src/winstub.h" -nt "$target" ]; then
        gcc -O2 -Wall -shared -fPIC -o "$target" "$src/$lib.c" -lpthread
    fi
done
sqlite=$(ldconfig -p | awk '/libsqlite3\.so\.0 / { print $NF; exit }')
[ -n "$sqlite" ] || { echo "build.sh: libsqlite3.so.0 not found (apt-get install libsqlite3-0)" >&2; exit 1; }
ln -sfn "$sqlite" "$out/libwinsqlite3.dll.so"
# CldApi.cs imports "CldApi.dll": Mono looks for that spelling too (file names are case-sensitive)
ln -sfn libcldapi.dll.so "$out/libCldApi.dll.so"
line='<dllmap dll="i:kernel32.dll" target="libkernel32.dll.so" os="!windows"/>'
conf=/etc/mono/config
[ -f "$conf" ] || conf=/dev/null
awk -v line="$line" '
    /<dllmap dll="i:kernel32.dll">/ { print "\t" line; skip = 1; done = 1; next }
    skip { if (/<\/dllmap>/) skip = 0; next }
    /<\/configuration>/ && !done { print "\t" line; done = 1 }
    { print }
    END { if (!done) print "<configuration>" line "</configuration>" }' "$conf" > "$out/mono.config.tmp"
mv -f "$out/mono.config.tmp" "$out/mono.config"
