#!/usr/bin/env bash
# Prepara esta máquina (como root) para o substituto dos sites: tortarex.example e
# calibracao.example apontam para 127.0.0.1, e um certificado dos dois nomes, assinado por uma
# autoridade de teste criada aqui, passa a ser de confiança (no sistema e nas duas lojas do Mono,
# pelo cert-sync que o update-ca-certificates chama).
# Uso: bash stubs/preparar.sh PASTA   (onde ficam os certificados; o site.pfx vai para o Site.exe)
set -e
pasta=${1:?pasta dos certificados}
mkdir -p "$pasta"
cd "$pasta"
if [ ! -f site.pfx ]; then
  openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -subj "/CN=Autoridade do substituto dos sites" \
    -addext "basicConstraints=critical,CA:true" -addext "keyUsage=critical,keyCertSign,cRLSign" \
    -keyout ca.key -out ca.crt 2>/dev/null
  openssl req -newkey rsa:2048 -nodes -subj "/CN=tortarex.example" -keyout site.key -out site.csr 2>/dev/null
  printf 'subjectAltName=DNS:tortarex.example,DNS:calibracao.example\nbasicConstraints=CA:false\nextendedKeyUsage=serverAuth\n' > site.ext
  openssl x509 -req -in site.csr -CA ca.crt -CAkey ca.key -CAcreateserial -days 800 -extfile site.ext -out site.crt 2>/dev/null
  openssl pkcs12 -export -keypbe PBE-SHA1-3DES -certpbe PBE-SHA1-3DES -macalg sha1 -inkey site.key -in site.crt -certfile ca.crt -passout pass: -out site.pfx
fi
grep -q "tortarex.example" /etc/hosts || echo "127.0.0.1 tortarex.example calibracao.example" >> /etc/hosts
if ! cmp -s ca.crt /usr/local/share/ca-certificates/substituto-sites.crt; then
  cp ca.crt /usr/local/share/ca-certificates/substituto-sites.crt
  update-ca-certificates >/dev/null 2>&1
fi
