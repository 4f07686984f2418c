#!/usr/bin/env bash
# Compila tudo e roda os testes; sem tela, sob um Xvfb.
set -e
raiz=$(cd "$(dirname "$0")/.." && pwd)
cd "$raiz"
dotnet build tests -v q -nologo
if [ -z "${DISPLAY:-}" ]; then
  xvfb-run -a -s "-screen 0 1600x900x24" dotnet test tests --no-build -nologo
else
  dotnet test tests --no-build -nologo
fi
