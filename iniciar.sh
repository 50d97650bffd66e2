#!/bin/sh
# Abre o kit aqui: compila, sobe o servidor de download de mentira (stubs/servidor), dá ao programa
# uma cópia nova de um aparelho de mentira (stubs/adb/tablet, ou tvbox com "./iniciar.sh tvbox")
# e abre a janela. O servidor para quando a janela fecha.
set -e
cd "$(dirname "$0")"
modelo=${1:-tablet}
dotnet build src
ADB_APARELHO=$(mktemp -d)
cp -r "stubs/adb/$modelo/." "$ADB_APARELHO"
export ADB_APARELHO
python3 stubs/servidor/servidor.py > "$ADB_APARELHO.servidor" &
servidor=$!
trap 'kill $servidor' EXIT
until PROVISIONADOR_SERVIDOR=$(head -n 1 "$ADB_APARELHO.servidor") && [ -n "$PROVISIONADOR_SERVIDOR" ]; do kill -0 $servidor; sleep 0.2; done
export PROVISIONADOR_SERVIDOR
echo "Aparelho de mentira em $ADB_APARELHO"
if [ -n "$DISPLAY" ]; then mono src/bin/Debug/net48/Provisionador.exe; else xvfb-run -a mono src/bin/Debug/net48/Provisionador.exe; fi
