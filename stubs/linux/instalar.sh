#!/bin/bash
# Stand-in for the portal's installer (linux/instalar.sh), served by stubs/serve.sh. The real one installs
# the program; this one only unpacks the package it is given into a folder and logs what it did.
# Updater.LaunchInstaller's helper runs it once the program has closed:
#   env IMAGESTUDIO_PACOTE=<package> IMAGESTUDIO_VERSAO=<version> bash instalar.sh --forcar [--sistema --nao-abrir]
# appending its output to instalacao.log beside the package. By hand: bash instalar.sh PACKAGE.
# The folder: $STUB_INSTALL_DIR, or "instalado" beside the package.
set -eu
pkg=${IMAGESTUDIO_PACOTE:-}
for a in "$@"; do case $a in -*) ;; *) pkg=$a ;; esac; done
echo "$(date '+%F %T') instalar.sh (substituto) $* — versão ${IMAGESTUDIO_VERSAO:-?}, pacote ${pkg:-nenhum}"
[ -f "$pkg" ] || { echo "pacote não encontrado: ${pkg:-nenhum}"; exit 1; }
dest=${STUB_INSTALL_DIR:-$(dirname "$pkg")/instalado}
mkdir -p "$dest"
tar -xzf "$pkg" -C "$dest"
echo "desempacotado $(basename "$pkg") em $dest:"
tar -tzf "$pkg" | sed 's/^/  /'
echo "substituto: o programa não é reaberto"
