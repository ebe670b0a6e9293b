#!/bin/bash
# Builds the stand-ins into stubs/out (git-ignored): libwintrust.so; a throwaway self-signed code-signing root
# (root.pem) whose subject holds O=Microsoft Corporation; and the runtime installer stand-in signed with it, laid
# out as the download server's folder (www/6.0/windowsdesktop-runtime-win-x64.exe).
set -e
cd "$(dirname "$0")"
mkdir -p out/www/6.0
gcc -shared -fPIC -o out/libwintrust.so wintrust.c
mcs -out:out/installer.exe RuntimeInstaller.cs
openssl req -x509 -newkey rsa:2048 -nodes -days 365 -subj "/O=Microsoft Corporation/CN=LogHarvest test signing" \
    -addext extendedKeyUsage=codeSigning -keyout out/key.pem -out out/root.pem 2>/dev/null
rm -f out/www/6.0/windowsdesktop-runtime-win-x64.exe
osslsigncode sign -certs out/root.pem -key out/key.pem -in out/installer.exe -out out/www/6.0/windowsdesktop-runtime-win-x64.exe >/dev/null
