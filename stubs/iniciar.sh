#!/usr/bin/env bash
# Sobe os substitutos dos servidores externos (stubs/Servidores) em 127.0.0.1:443:
# AC local e certificado do servidor (uma vez), AC confiável no sistema e no Mono, nomes no /etc/hosts,
# dados de exemplo na pasta de dados, compila e inicia em segundo plano. Pode rodar mais de uma vez.
set -euo pipefail

aqui="$(cd "$(dirname "$0")" && pwd)"
certs="$aqui/certs"
tmp="${TMPDIR:-/tmp}"
tmp="${tmp%/}"
dados="$tmp/rentatra-servidores"
log="$tmp/rentatra-servidores.log"
pid="$dados/servidores.pid"
hosts=(www1.nfe.fazenda.gov.br www.nfe.fazenda.gov.br www1.cte.fazenda.gov.br adn.nfse.gov.br
       api.portalnotas.example accounts.google.com oauth2.googleapis.com www.googleapis.com)
export DOTNET_CLI_TELEMETRY_OPTOUT=1 DOTNET_NOLOGO=1

# 1. AC e certificado do servidor, com todos os nomes
if [ ! -f "$certs/servidor.crt" ] || [ ! -f "$certs/servidor.key" ]; then
  mkdir -p "$certs"
  openssl req -x509 -newkey rsa:2048 -nodes -sha256 -days 3650 \
    -keyout "$certs/ac.key" -out "$certs/ac.crt" -subj "/CN=rentaTra Servidores AC Local" \
    -addext "basicConstraints=critical,CA:TRUE" -addext "keyUsage=critical,keyCertSign,cRLSign" 2>/dev/null
  san="$(printf 'DNS:%s,' "${hosts[@]}")DNS:localhost,IP:127.0.0.1"
  openssl req -newkey rsa:2048 -nodes -sha256 -keyout "$certs/servidor.key" -out "$certs/servidor.csr" \
    -subj "/CN=rentatra-servidores" 2>/dev/null
  printf 'basicConstraints=CA:FALSE\nkeyUsage=critical,digitalSignature,keyEncipherment\nextendedKeyUsage=serverAuth\nsubjectAltName=%s\n' "$san" > "$certs/servidor.ext"
  openssl x509 -req -in "$certs/servidor.csr" -CA "$certs/ac.crt" -CAkey "$certs/ac.key" -CAcreateserial \
    -days 800 -sha256 -extfile "$certs/servidor.ext" -out "$certs/servidor.crt" 2>/dev/null
fi

# 2. AC confiável no sistema; o Mono lê o mesmo pacote (cert-sync)
destino=/usr/local/share/ca-certificates/rentatra-servidores-ac.crt
if ! cmp -s "$certs/ac.crt" "$destino"; then
  mkdir -p /usr/local/share/ca-certificates
  cp "$certs/ac.crt" "$destino"
  update-ca-certificates >/dev/null 2>&1
  if command -v cert-sync >/dev/null; then cert-sync --quiet /etc/ssl/certs/ca-certificates.crt >/dev/null 2>&1 || true; fi
fi

# 3. Nomes dos servidores apontando para 127.0.0.1
for h in "${hosts[@]}"; do
  grep -qE "^127\.0\.0\.1[[:space:]]+(.*[[:space:]])?${h//./\\.}([[:space:]]|$)" /etc/hosts \
    || echo "127.0.0.1 $h # rentatra-servidores" >> /etc/hosts
done

# 4. Dados de exemplo que ainda não estão na pasta de dados
mkdir -p "$dados"
if [ -d "$aqui/Servidores/dados-exemplo" ]; then
  for f in "$aqui/Servidores/dados-exemplo"/*; do
    if [ -e "$f" ] && [ ! -e "$dados/$(basename "$f")" ]; then cp -r "$f" "$dados/"; fi
  done
fi

responde() {
  local c
  c="$(curl -s -o /dev/null -m 3 -w "%{http_code}" "https://adn.nfse.gov.br/contribuintes/DFe/0?cnpjConsulta=0" 2>/dev/null || true)"
  # o ADN substituto recusa um CNPJ inválido com 400
  [ "$c" = "400" ]
}

# 5. Compila e inicia, se ainda não responde
if responde; then
  echo "Servidores já respondem em 127.0.0.1:443."
  exit 0
fi
# um servidor ainda no ar com um certificado de outra AC não serve: o que este script subiu sai antes do novo
if [ -f "$pid" ] && kill "$(cat "$pid")" 2>/dev/null; then sleep 1; fi
dotnet build -c Release -nologo -v q "$aqui/Servidores/Servidores.csproj" >"$tmp/rentatra-servidores-build.log" 2>&1 \
  || { cat "$tmp/rentatra-servidores-build.log"; exit 1; }
setsid nohup dotnet "$aqui/Servidores/bin/Release/net10.0/Servidores.dll" "$certs" >"$log" 2>&1 < /dev/null &
echo $! > "$pid"
for _ in $(seq 1 60); do
  if responde; then
    echo "Servidores iniciados em 127.0.0.1:443 (log: $log)."
    # O HttpClient do Mono precisa confiar na AC local.
    if command -v csharp >/dev/null && [ "$(csharp -r:System.Net.Http.dll -e 'try { new System.Net.Http.HttpClient()
        .GetAsync("https://adn.nfse.gov.br/contribuintes/DFe/0").Wait(); print("ok"); } catch { print("falha"); }' 2>&1)" != ok ]; then
      echo "Aviso: o Mono não confia na AC local ($destino); rode cert-sync." >&2
    fi
    exit 0
  fi
  sleep 1
done
echo "Servidores não responderam em 60 s. Log:" >&2
tail -n 30 "$log" >&2
exit 1
