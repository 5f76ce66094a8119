#!/bin/bash
# Builds the gardeto.core.dll replacement (over libduckdb.so from the NuGet package
# DuckDB.NET.Bindings.Full and Debian's libmariadb) and the kernel32 stand-in into stubs/core/bin.
set -e
cd "$(dirname "$0")"
case "$(uname -m)" in aarch64|arm64) rid=linux-arm64 ;; *) rid=linux-x64 ;; esac
lib="${NUGET_PACKAGES:-$HOME/.nuget/packages}/duckdb.net.bindings.full/1.5.6.1/runtimes/$rid/native/libduckdb.so"
[ -f "$lib" ] || dotnet restore duckdb.csproj > /dev/null
mkdir -p bin
[ bin/libduckdb.so -nt "$lib" ] || cp "$lib" bin/
if [ ! bin/gardeto.core.dll -nt gardeto_core.c ] || [ ! bin/gardeto.core.dll -nt duckdb_api.h ]; then
    gcc -O2 -Wall -shared -fPIC -fvisibility=hidden $(mariadb_config --cflags) -o bin/gardeto.core.dll gardeto_core.c \
        -Lbin -lduckdb $(mariadb_config --libs) -lpthread -Wl,-rpath,'$ORIGIN'
fi
[ bin/libkernel32.so -nt kernel32.c ] || gcc -O2 -Wall -shared -fPIC -o bin/libkernel32.so kernel32.c -ldl
