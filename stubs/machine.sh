#!/usr/bin/env bash
# Stand-in for a Windows machine with WebAii 1.1 and Internet Explorer installed. It lays one out
# afresh in machine/ (git-ignored) and runs the given command there, with:
#  - the registry (MONO_REGISTRY_PATH): the WebAii 1.1 key with its InstallPath, and .NET 3.5 SP 1;
#  - the WebAii install folder with its four bin\ files, ArtOfTest.WebAii.dll being the stand-in's build;
#  - the three GAC files at the paths CnxTester names, relative to the working folder;
#  - placeholder assemblies ArtOfTest.ShDocVw 1.0.200.0 and ArtOfTest.InternetExplorer 1.1.900.0,
#    found through MONO_PATH;
#  - the stand-in browser iexplore.exe on PATH, libkernel32.so and libuser32.so on LD_LIBRARY_PATH.
# Build first (dotnet build): the WebAii stand-in is taken from its build output.
# Usage: stubs/machine.sh COMMAND [ARG...]   (arguments naming existing files are made absolute)
set -euo pipefail
stubs=$(cd "$(dirname "$0")" && pwd)
machine=$(dirname "$stubs")/machine
install="$machine/WebAii 1.1"
webaii=$stubs/ArtOfTest.WebAii/bin/Debug/net48/ArtOfTest.WebAii.dll
args=()
for arg in "$@"; do
    [ -e "$arg" ] && arg=$(realpath "$arg")
    args+=("$arg")
done

rm -rf "$machine"
mkdir -p "$machine/native" "$machine/assemblies" "$install"
gcc -o "$machine/native/iexplore.exe" "$stubs/iexplore.c"
gcc -shared -fPIC -o "$machine/native/libkernel32.so" "$stubs/kernel32.c"
gcc -shared -fPIC -o "$machine/native/libuser32.so" "$stubs/user32.c"

placeholder() { # assembly name, version
    echo "[assembly: System.Reflection.AssemblyVersion(\"$2\")]" > "$machine/assemblies/$1.cs"
    mcs -nologo -target:library -out:"$machine/assemblies/$1.dll" "$machine/assemblies/$1.cs"
}
placeholder ArtOfTest.ShDocVw 1.0.200.0
placeholder ArtOfTest.InternetExplorer 1.1.900.0

key() { # key folder (lower case, as Mono keeps it); its values come on standard input
    mkdir -p "$machine/registry/$1"
    { echo "<values>"; cat; echo "</values>"; } > "$machine/registry/$1/values.xml"
}
key "LocalMachine/software/artoftest/frameworks/webaii 1.1" <<XML
<value name="InstallPath" type="string">$install</value>
XML
key "LocalMachine/software/microsoft/net framework setup/ndp/v3.5" <<XML
<value name="Version" type="string">3.5.30729.01</value>
<value name="SP" type="int">1</value>
XML

cp "$webaii" "$install/bin\\ArtOfTest.WebAii.dll"
cp "$machine/assemblies/ArtOfTest.InternetExplorer.dll" "$install/bin\\ArtOfTest.InternetExplorer.dll"
touch "$install/bin\\ArtOfTest.WebAii.AspNet.dll" "$install/bin\\WebAii_Logging.js"

cd "$machine"
cp "$webaii" 'C:\Windows\assembly\GAC_MSIL\ArtOfTest.WebAii\1.1.900.0__4fd5f65be123776c\ArtOfTest.WebAii.dll'
cp assemblies/ArtOfTest.ShDocVw.dll 'c:\Windows\assembly\GAC_MSIL\ArtOfTest.ShDocVw\1.0.200.0__2c87ddee179cbcea\ArtOfTest.ShDocVw.dll'
cp assemblies/ArtOfTest.InternetExplorer.dll 'c:\Windows\assembly\GAC_MSIL\ArtOfTest.InternetExplorer\1.1.900.0__5339893a7cefe4d6\ArtOfTest.InternetExplorer.dll'

export PATH="$machine/native:$PATH" LD_LIBRARY_PATH="$machine/native${LD_LIBRARY_PATH:+:$LD_LIBRARY_PATH}"
export MONO_REGISTRY_PATH="$machine/registry" MONO_PATH="$machine/assemblies"
exec "${args[@]}"
