#!/usr/bin/env bash
# Compila tudo, prepara e começa o substituto dos sites (stubs/Site) para os testes que falam
# com ele, e roda os testes; sem tela, sob um Xvfb. Como root (stubs/preparar.sh mexe em
# /etc/hosts e nos certificados de confiança).
set -e
raiz=$(cd "$(dirname "$0")/.." && pwd)
cd "$raiz"
teste="$raiz/work/teste"
dotnet build tests -v q -nologo
dotnet build stubs/Site -v q -nologo
bash stubs/preparar.sh "$raiz/work/certificados"
rm -rf "$teste" && mkdir -p "$teste/publicado"
pkill -f "stubs/Site/bin/.*/Site.exe" || true
mono stubs/Site/bin/Debug/net48/Site.exe --certificado work/certificados/site.pfx --dados "$teste/dados.txt" --padrao stubs/padrao.txt \
  --atualizacao "$teste/publicado" --versao 9.9.9 > "$teste/site.log" 2>&1 &
site=$!
trap 'kill $site 2>/dev/null || true' EXIT
export SUBSTITUTO_PUBLICADO="$teste/publicado"
sleep 1
if [ -z "${DISPLAY:-}" ]; then
  xvfb-run -a -s "-screen 0 1600x900x24" dotnet test tests --no-build -nologo
else
  dotnet test tests --no-build -nologo
fi
