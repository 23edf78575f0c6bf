#!/bin/sh
# 编译串口替身 ptyserial.so，并在 LD_PRELOAD 下运行所给的命令
dir=$(cd "$(dirname "$0")" && pwd)
gcc -shared -fPIC -o "$dir/ptyserial.so" "$dir/ptyserial.c" -ldl || exit 1
LD_PRELOAD="$dir/ptyserial.so" exec "$@"
