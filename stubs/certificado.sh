#!/usr/bin/env bash
# Cria um certificado A1 de teste "CN=EMPRESA TESTE:CNPJ" (RSA 2048, autoassinado) e o põe, com a chave privada,
# no repositório My do usuário no Mono. O PFX (senha 1234) fica em <temp>/rentatra-certificados/CNPJ/. Pode rodar mais de uma vez.
set -euo pipefail

cnpj="${1:?uso: certificado.sh CNPJ}"
[[ "$cnpj" =~ ^[0-9]{14}$ ]] || { echo "CNPJ deve ter 14 dígitos." >&2; exit 1; }
tmp="${TMPDIR:-/tmp}"
pasta="${tmp%/}/rentatra-certificados/$cnpj"
senha=1234

no_repositorio() { [[ "$(certmgr -list -c My 2>/dev/null || true)" == *"EMPRESA TESTE:$cnpj"* ]]; }

if no_repositorio; then
  echo "Certificado de $cnpj já está no repositório My."
  exit 0
fi

mkdir -p "$pasta"
if [ ! -f "$pasta/cert.pfx" ]; then
  # No x86 o BTLS do Mono recusa a chave cujo d, dp, dq ou qinv seja mais curto que o tamanho cheio: gera outra até servir.
  while :; do
    openssl genrsa -traditional -out "$pasta/chave.pem" 2048 2>/dev/null
    openssl asn1parse -in "$pasta/chave.pem" |
      awk -F: '/INTEGER/ { n++; t = length($NF) / 2; if ((n == 4 && t != 256) || (n >= 7 && t != 128)) ruim = 1 } END { exit ruim }' && break
  done
  openssl req -x509 -key "$pasta/chave.pem" -sha256 -days 1095 -out "$pasta/cert.pem" \
    -subj "/C=BR/O=ICP-Brasil/CN=EMPRESA TESTE:$cnpj" \
    -addext "keyUsage=critical,digitalSignature,nonRepudiation,keyEncipherment" \
    -addext "extendedKeyUsage=clientAuth,emailProtection" 2>/dev/null
  openssl x509 -in "$pasta/cert.pem" -outform DER -out "$pasta/cert.cer"
  # O Mono só lê PFX com a cifra antiga.
  openssl pkcs12 -export -in "$pasta/cert.pem" -inkey "$pasta/chave.pem" -out "$pasta/cert.pfx" -passout "pass:$senha" \
    -name "EMPRESA TESTE:$cnpj" -certpbe PBE-SHA1-3DES -keypbe PBE-SHA1-3DES -macalg sha1
fi
# A chave antes do certificado: se ela falhar, a próxima execução tenta de novo.
certmgr -importKey -c -p "$senha" My "$pasta/cert.pfx" >/dev/null < /dev/null
certmgr -add -c My "$pasta/cert.cer" >/dev/null < /dev/null
no_repositorio || { echo "Falha ao pôr o certificado no repositório My." >&2; exit 1; }
echo "Certificado de $cnpj no repositório My (PFX: $pasta/cert.pfx)."
