#!/usr/bin/env bash
# Começa o assistente numa pasta de trabalho (work/programa); sem tela, num Xvfb de 1600x900.
set -e
raiz=$(cd "$(dirname "$0")/.." && pwd)
trabalho="$raiz/work"
dotnet build "$raiz/src" -v q -nologo
mkdir -p "$trabalho/programa"
cp -r "$raiz/src/bin/Debug/net48/." "$trabalho/programa/"
if [ -z "${DISPLAY:-}" ]; then
  Xvfb :99 -screen 0 1600x900x24 >/dev/null 2>&1 &
  export DISPLAY=:99
  sleep 1
  echo "Tela do Xvfb: DISPLAY=:99 (veja com: DISPLAY=:99 import -window root tela.png)"
fi
cd "$trabalho/programa"
exec mono AssistenteCalibracao.exe
