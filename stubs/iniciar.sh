#!/usr/bin/env bash
# Começa o assistente com os substitutos que ele pede, tudo na pasta work/ (como root):
#  - o substituto dos sites (stubs/Site), em https://tortarex.example e https://calibracao.example;
#  - o assistente, numa cópia em work/programa.
# Sem tela, tudo roda num Xvfb de 1600x900 (DISPLAY=:99).
set -e
raiz=$(cd "$(dirname "$0")/.." && pwd)
trabalho="$raiz/work"
dotnet build "$raiz/src" -v q -nologo
dotnet build "$raiz/stubs/Site" -v q -nologo
bash "$raiz/stubs/preparar.sh" "$trabalho/certificados"
mkdir -p "$trabalho/programa" "$trabalho/site" "$trabalho/publicado"
cp -r "$raiz/src/bin/Debug/net48/." "$trabalho/programa/"

pkill -f "stubs/Site/bin/.*/Site.exe" || true
nohup mono "$raiz/stubs/Site/bin/Debug/net48/Site.exe" --certificado "$trabalho/certificados/site.pfx" \
  --dados "$trabalho/site/dados.txt" --atualizacao "$trabalho/publicado" --versao 1.0.1 \
  > "$trabalho/site/log.txt" 2>&1 &

if [ -z "${DISPLAY:-}" ]; then
  Xvfb :99 -screen 0 1600x900x24 >/dev/null 2>&1 &
  export DISPLAY=:99
  sleep 1
  echo "Tela do Xvfb: DISPLAY=:99 (veja com: DISPLAY=:99 import -window root tela.png)"
fi
cd "$trabalho/programa"
exec mono AssistenteCalibracao.exe
