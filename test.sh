#!/bin/bash
# Compila ZalviDex y corre sus pruebas (xunit, net48, bajo Mono).
set -e
cd "$(dirname "$0")"
./setup.sh
LD_LIBRARY_PATH="$(pwd)/src/bin" dotnet test tests/ZalviDex.Tests -nologo
