#!/bin/bash
# Stand-in for the download portal (the real one is a web server that can't be had here).
# Builds the portal's generated files in linux/ (versao.txt, the packages, SHA256SUMS) and serves this
# folder on 127.0.0.1 with Python's plain static HTTP server, laid out as Core/Updater.cs reads it.
# Usage: stubs/serve.sh [VERSION] [--bad-hash | --no-hash]
#   VERSION     the version the portal publishes (default 9.9.9; 1.0.0 = the program's own)
#   --bad-hash  SHA256SUMS lists a changed hash (the download must stop on the mismatch)
#   --no-hash   no SHA256SUMS at all (the update must not go on)
#   env STUB_VERSION, STUB_HASH=ok|bad|none and STUB_PORT (default 8765) do the same.
# The program goes to it with "UpdateBaseUrl": "http://127.0.0.1:8765" in its settings.json.
set -euo pipefail
cd "$(dirname "$0")"
version=${STUB_VERSION:-9.9.9} hash=${STUB_HASH:-ok} port=${STUB_PORT:-8765}
for a in "$@"; do
  case $a in
    --bad-hash) hash=bad ;;
    --no-hash) hash=none ;;
    -*) echo "unknown option: $a" >&2; exit 2 ;;
    *) version=$a ;;
  esac
done

rm -f linux/versao.txt linux/SHA256SUMS linux/*.tar.gz
echo "$version" > linux/versao.txt
# One stand-in package per arch Updater names (x64, arm64): a folder with a note, not the program.
tmp=$(mktemp -d)
for arch in x64 arm64; do
  mkdir -p "$tmp/$arch/CyneNia"
  echo "$version" > "$tmp/$arch/CyneNia/VERSAO"
  echo "Stand-in package $version ($arch) built by stubs/serve.sh; not the program." > "$tmp/$arch/CyneNia/LEIA-ME.txt"
  tar -czf "linux/CyneNia-linux-$arch-$version.tar.gz" -C "$tmp/$arch" CyneNia
done
rm -rf "$tmp"
if [ "$hash" != none ]; then
  {
    echo "# Stand-in SHA256SUMS built by stubs/serve.sh: \"sha256  name\" per package"
    (cd linux && sha256sum CyneNia-linux-*-"$version".tar.gz) | while read -r h f; do
      [ "$hash" = bad ] && h=$(tr '0-9a-f' '1-9a-f0' <<<"$h")   # every hex digit changed
      echo "$h  $f"
    done
  } > linux/SHA256SUMS
fi

echo "Stand-in portal: version $version, hash $hash, at http://127.0.0.1:$port (Ctrl+C stops it)"
exec python3 -m http.server "$port" --bind 127.0.0.1 --directory .
