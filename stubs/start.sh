#!/usr/bin/env bash
# The start: lays out PrivacyWall 1.0.0 installed and running (its uninstall key in a registry of its own),
# serves version 2.0.0 with the installer stand-in on the port of the shipped UpdateUri, and runs
# AutoUpdateService in the foreground under mono-service. Ctrl+C (or kill of the lock file's pid) stops
# the service; then the update server and the applications that the start laid out are ended too.
set -eu
root=$(cd "$(dirname "$0")/.." && pwd)
dir=${1:-/tmp/AutoUpdateServiceStart}
bin=bin/Debug/net48

dotnet build "$root/AutoUpdateService.slnx" -nologo -v q
rm -rf "$dir"
mkdir -p "$dir/app/PrivacyWall" "$dir/server" "$dir/eventlog"
cp "$root/stubs/PrivacyWall/$bin/PrivacyWall/PrivacyWall.exe" "$dir/app/PrivacyWall/"
cp "$root/stubs/PrivacyWallSetup/$bin/PrivacyWallSetup.exe" "$dir/server/"
echo '{"Version": "2.0.0", "Updater": "http://localhost:8765/PrivacyWallSetup.exe"}' > "$dir/server/update.json"

# Mono's registry files: the uninstall key of the installed version
key=$dir/registry/LocalMachine/software/microsoft/windows/currentversion/uninstall/privacywall_is1
mkdir -p "$key"
cat > "$key/values.xml" <<XML
<values>
<value name="DisplayName" type="string">PrivacyWall</value>
<value name="DisplayVersion" type="string">1.0.0</value>
<value name="InstallLocation" type="string">$dir/app/</value>
</values>
XML

export MONO_IOMAP=all MONO_REGISTRY_PATH=$dir/registry MONO_EVENTLOG_TYPE=local:$dir/eventlog
python3 -m http.server 8765 --bind 127.0.0.1 --directory "$dir/server" > "$dir/server.log" 2>&1 &
server=$!
"$dir/app/PrivacyWall/PrivacyWall.exe" &
mono-service --debug -l:"$dir/AutoUpdateService.lock" "$root/AutoUpdateService/$bin/AutoUpdateService.exe" &
service=$!
trap 'kill -TERM $service' INT TERM
wait $service || wait $service || true
kill $server
pkill -f "^$dir/app/" || true
echo "Stopped. Event log: $dir/eventlog/Application, registry: $key/values.xml"
