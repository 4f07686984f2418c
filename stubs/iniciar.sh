#!/usr/bin/env bash
# Começa o assistente com os substitutos que ele pede, tudo na pasta work/ (como root):
#  - o substituto dos sites (stubs/Site), em https://tortarex.example e https://calibracao.example;
#  - o substituto da bancada (stubs/Bancada), rodando a peça dada (0445020150 sem argumento)
#    das peças de amostra copiadas para work/eus;
#  - o assistente, numa cópia em work/programa, com a configuração apontando para work/eus.
# Sem tela, tudo roda num Xvfb de 1600x900 (DISPLAY=:99).
# Uso: bash stubs/iniciar.sh [PECA]
set -e
raiz=$(cd "$(dirname "$0")/.." && pwd)
trabalho="$raiz/work"
dotnet build "$raiz/src" -v q -nologo
dotnet build "$raiz/stubs/Site" -v q -nologo
dotnet build "$raiz/stubs/Bancada" -v q -nologo
bash "$raiz/stubs/preparar.sh" "$trabalho/certificados"
mkdir -p "$trabalho/programa" "$trabalho/site" "$trabalho/publicado" "$trabalho/eus"
cp -r "$raiz/src/bin/Debug/net48/." "$trabalho/programa/"
cp "$raiz"/stubs/pecas/*.eus "$trabalho/eus/"
cp "$raiz/stubs/grupos.txt" "$trabalho/programa/grupos.txt"
printf 'versao=17\npasta_eus=%s\n' "$trabalho/eus" > "$trabalho/programa/configuracao.ini"

pkill -f "stubs/Site/bin/.*/Site.exe" || true
nohup mono "$raiz/stubs/Site/bin/Debug/net48/Site.exe" --certificado "$trabalho/certificados/site.pfx" \
  --dados "$trabalho/site/dados.txt" --padrao "$raiz/stubs/padrao.txt" --atualizacao "$trabalho/publicado" --versao 1.0.1 \
  > "$trabalho/site/log.txt" 2>&1 &

if [ -z "${DISPLAY:-}" ]; then
  Xvfb :99 -screen 0 1600x900x24 >/dev/null 2>&1 &
  export DISPLAY=:99
  sleep 1
  echo "Tela do Xvfb: DISPLAY=:99 (veja com: DISPLAY=:99 import -window root tela.png)"
fi
pkill -f "stubs/Bancada/bin/.*/Bancada.exe" || true
nohup mono "$raiz/stubs/Bancada/bin/Debug/net48/Bancada.exe" "$trabalho/eus" "${1:-0445020150}" > "$trabalho/bancada.log" 2>&1 &
sleep 2
cd "$trabalho/programa"
exec mono AssistenteCalibracao.exe
