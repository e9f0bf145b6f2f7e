#!/bin/bash
# Builds the five programs, their embedded resources and the stand-ins into build/ with Mono's C#
# compiler; with the argument "test" it then runs the tests in tests/.
set -euo pipefail
cd "$(dirname "$0")"
out=$PWD/build
rm -rf "$out"
mkdir -p "$out/runtime" "$out/program" "$out/src"
refs="-sdk:4.5 -r:System.Windows.Forms -r:System.Web.Extensions -r:System.IO.Compression -r:Microsoft.CSharp -r:System.Core"
sha() { sha256sum "$1" | cut -c1-64; }

# The stand-ins (see stubs/), and a Mono configuration that maps the Windows calls to the C stand-in
# for every program started with MONO_CONFIG pointing at it, also those that Setup installs.
gcc -shared -fPIC -O2 -o "$out/libevnevexwin32.so" stubs/win32.c
maps=""
for dll in kernel32.dll shell32.dll Shlwapi.dll; do
  maps+="	<dllmap dll=\"i:$dll\" target=\"$out/libevnevexwin32.so\" os=\"!windows\"/>\n"
done
sed "s|</configuration>|$maps</configuration>|" /etc/mono/config > "$out/mono.config"
mcs -sdk:4.5 -out:"$out/runtime/electron.exe" stubs/electron.cs
mcs -sdk:4.5 -t:library -platform:x86 -out:"$out/Simple32.dll" stubs/SimpleMapi.cs
mcs -sdk:4.5 -t:library -platform:x64 -out:"$out/Simple64.dll" stubs/SimpleMapi.cs
cp stubs/resources.pak stubs/icudtl.dat "$out/runtime/"
cp stubs/package.json stubs/main.cjs "$out/program/"
for icon in app email kalender; do cp stubs/blank.ico "$out/program/$icon-icon.ico"; done

# The launcher and the mail handler.
mcs $refs -out:"$out/EVNEVEXAppZentrale.exe" src/Start.cs
mcs $refs -out:"$out/PrireZo.exe" src/PrireZo.cs

# MineVo embeds the mail handler and both providers, from a copy stamped with their digests.
sed -e "s/a7c1ab563edc4751112185294af3192c234cff4781e2eca4330128273c025910/$(sha "$out/PrireZo.exe")/" \
    -e "s/081cf7a0216120394196885bae1850fded65ec36da9b00b8857adad8dfacdb2a/$(sha "$out/Simple32.dll")/" \
    -e "s/c599d29d5884347c47120cf3a8dee125111c2adda03b8081e05d637d23f1d4cc/$(sha "$out/Simple64.dll")/" \
    src/MapiSetup.cs > "$out/src/MapiSetup.cs"
mcs $refs -out:"$out/MineVo.exe" -resource:"$out/PrireZo.exe",PrireZo.exe \
  -resource:"$out/Simple32.dll",Simple32.dll -resource:"$out/Simple64.dll",Simple64.dll "$out/src/MapiSetup.cs"
cp "$out/PrireZo.exe" "$out/MineVo.exe" "$out/program/"

# The inventory lists every file of a release: the runtime package at the root, the program
# package under resources/app and the launcher. SolvoRa, which embeds it, is listed before it is built.
{
  (cd "$out/runtime" && ls)
  (cd "$out/program" && ls; echo SolvoRa.exe) | sort -u | sed 's|^|resources/app/|'
  echo EVNEVEXAppZentrale.exe
} > "$out/evnevex.files"
mcs $refs -out:"$out/SolvoRa.exe" -resource:"$out/evnevex.files",evnevex.files src/VersionCleanup.cs
cp "$out/SolvoRa.exe" "$out/program/"
(cd "$out/runtime" && zip -qX "$out/runtime.zip" *)
(cd "$out/program" && zip -qX "$out/program.zip" *)

# Setup embeds both packages, the launcher and the inventory, from a copy stamped with their digests.
sed -e "s/c4ec1d2ee74f83583f0f960a511efb77c6208162f441d969e18c3ad5b7346be3/$(sha "$out/program.zip")/g" \
    -e "s/20155c8b8aa5b1f575f3757bdf21490e0bac2f19a65a26ce9ba99bcf9f2c69bd/$(sha "$out/runtime.zip")/" \
    -e "s/ac9c7316414085220a22e2a9bfc15a138746d867630d8b90f66e8285ce98abd1/$(sha "$out/EVNEVEXAppZentrale.exe")/g" \
    src/Setup.cs > "$out/src/Setup.cs"
mcs $refs -main:Setup -out:"$out/Setup.exe" -resource:"$out/runtime.zip",runtime.zip \
  -resource:"$out/program.zip",program.zip -resource:"$out/EVNEVEXAppZentrale.exe",start.exe \
  -resource:"$out/evnevex.files",evnevex.files "$out/src/Setup.cs" src/TaskbarLinks.cs src/VersionCleanup.cs
echo "built into $out"

# The tests run in a HOME of their own, so Mono's registry and the per-user folders start empty.
if [ "${1:-}" = test ]; then
  dotnet build tests
  HOME="$(mktemp -d)" MONO_IOMAP=all MONO_CONFIG="$out/mono.config" dotnet test tests --no-build
fi
