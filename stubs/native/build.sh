#!/bin/sh
# Builds the native stand-ins into $1: libffmpegandroid4.so (runs Debian's ffmpeg), and small libraries under the names the
# app loads (libyuvfm.so, libavutil.so, ...) that only pull in Debian's libyuv.so.0 and libav*.so.N.
set -e
out=$1; here=$(dirname "$0"); mkdir -p "$out"
gcc -shared -fPIC -O2 -o "$out/libffmpegandroid4.so" "$here/ffmpegandroid4.c"
lib=/usr/lib/$(gcc -print-multiarch)
wrap() { # wrap NAME LIB: lib$1.so needs the installed lib$2.so.N
  so=$(cd "$lib" && ls lib$2.so.[0-9]* 2>/dev/null | sort | head -1)
  [ -n "$so" ] || { echo "build.sh: lib$2.so.N not installed in $lib" >&2; exit 1; }
  echo "" | gcc -shared -fPIC -x c -o "$out/lib$1.so" - -Wl,--no-as-needed "-l:$so"
}
wrap yuvfm yuv
for n in avutil swresample avcodec avformat swscale avfilter; do wrap $n $n; done
