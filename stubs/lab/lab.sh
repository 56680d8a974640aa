#!/usr/bin/env bash
# The lab: a stand-in for the local network with its ASICs and for the public services. Two
# network namespaces of the project's own joined by a veth pair: rallevan-lab (this machine,
# lab0 10.77.0.1/24, where the program and the tests run) and rallevan-net (the stand-in hosts:
# ASICs 10.77.0.11, 10.77.0.12 and 10.77.0.13:8443 over HTTPS, services 10.77.0.20:443). Nothing
# routes out of them. State lives in .lab/ at the repository root. Run as root.
#   lab.sh up | down | run CMD... | test | start | selftest
set -uo pipefail
ROOT="$(cd "$(dirname "${BASH_SOURCE[0]}")/../.." && pwd)"
LAB="$ROOT/.lab"
NS=rallevan-lab
NET=rallevan-net
NAMES="mempool.space api.mercadobitcoin.net coin-spectrum.com pool.kryptex.com rallevans.example"

die() { echo "lab: $*" >&2; exit 1; }

# Takes the lab's lock, so two commands never build and tear down the same namespaces at once.
lock() { exec 9>"$LAB/lock"; flock -w 1800 9 || die "another lab command holds $LAB/lock"; }

# A certificate signed by the lab CA, remade only when missing or about to expire.
cert() {
    local name=$1 subject=$2 alt=$3 dir="$LAB/ca"
    if [ -s "$dir/$name.crt" ] && openssl x509 -checkend 86400 -noout -in "$dir/$name.crt" >/dev/null 2>&1; then return 0; fi
    openssl req -newkey rsa:2048 -nodes -keyout "$dir/$name.key" -out "$dir/$name.csr" -subj "/CN=$subject" 2>/dev/null &&
    printf 'subjectAltName=%s\nbasicConstraints=CA:FALSE\nkeyUsage=critical,digitalSignature,keyEncipherment\nextendedKeyUsage=serverAuth\nsubjectKeyIdentifier=hash\nauthorityKeyIdentifier=keyid,issuer\n' "$alt" >"$dir/$name.ext" &&
    openssl x509 -req -in "$dir/$name.csr" -CA "$dir/ca.crt" -CAkey "$dir/ca.key" -CAcreateserial \
        -days 397 -sha256 -extfile "$dir/$name.ext" -out "$dir/$name.crt" 2>/dev/null || die "openssl failed for $name"
}

certs() {
    local dir="$LAB/ca" alt="IP:10.77.0.20" name
    mkdir -p "$dir"
    if ! { [ -s "$dir/ca.crt" ] && openssl x509 -checkend 864000 -noout -in "$dir/ca.crt" >/dev/null 2>&1; }; then
        rm -f "$dir"/*.crt
        openssl req -x509 -newkey rsa:2048 -nodes -sha256 -days 3650 -keyout "$dir/ca.key" -out "$dir/ca.crt" \
            -subj "/CN=RalleVan Lab CA" -addext "basicConstraints=critical,CA:TRUE" \
            -addext "keyUsage=critical,keyCertSign,cRLSign" 2>/dev/null || die "openssl failed for the CA"
    fi
    for name in $NAMES; do alt="$alt,DNS:$name"; done
    cert asic 10.77.0.13 "IP:10.77.0.13"
    cert services rallevans.example "$alt"
    # Mono reads its user store under HOME; Chromium reads the NSS db under HOME/.pki.
    HOME="$LAB/home" XDG_CONFIG_HOME="$LAB/home/.config" cert-sync --quiet --user "$dir/ca.crt" >/dev/null ||
        die "cert-sync failed"
    local db="sql:$LAB/home/.pki/nssdb"
    mkdir -p "$LAB/home/.pki/nssdb"
    [ -s "$LAB/home/.pki/nssdb/cert9.db" ] || certutil -N -d "$db" --empty-password || die "certutil failed"
    certutil -D -d "$db" -n "RalleVan Lab CA" >/dev/null 2>&1
    certutil -A -d "$db" -n "RalleVan Lab CA" -t "C,," -i "$dir/ca.crt" || die "certutil failed"
}

# Waits until a stand-in answers an address (any HTTP status), seen from inside the lab.
answer() {
    local tries=0
    until ip netns exec "$NS" python3 -c '
import ssl, sys, urllib.error, urllib.request
try:
    urllib.request.urlopen(sys.argv[1], timeout=1, context=ssl.create_default_context(cafile=sys.argv[2]))
except urllib.error.HTTPError:
    pass' "$1" "$LAB/ca/ca.crt" 2>/dev/null; do
        tries=$((tries + 1))
        [ $tries -ge 40 ] && { echo "lab: $1 did not answer (see $LAB/*.log)" >&2; return 1; }
        sleep 0.25
    done
}

down() {
    local ns pids
    for ns in "$NS" "$NET"; do
        if [ -e "/run/netns/$ns" ]; then
            # Only what the lab started lives in its namespaces.
            pids=$(ip netns pids "$ns" 2>/dev/null)
            if [ -n "$pids" ]; then
                kill $pids 2>/dev/null
                sleep 0.5
                pids=$(ip netns pids "$ns" 2>/dev/null)
                [ -n "$pids" ] && kill -9 $pids 2>/dev/null
            fi
            ip netns del "$ns" 2>/dev/null
        fi
    done
    rm -rf "/etc/netns/$NS"
    return 0
}

up() {
    [ "$(id -u)" = 0 ] || die "run as root (network namespaces)"
    local name
    down
    mkdir -p "$LAB/home" "$LAB/data" "$LAB/feed"
    certs
    { ip netns add "$NS" && ip netns add "$NET" &&
      ip link add lab0 netns "$NS" type veth peer name net0 netns "$NET" &&
      ip -n "$NS" link set lo up && ip -n "$NET" link set lo up &&
      ip -n "$NS" addr add 10.77.0.1/24 dev lab0 &&
      ip -n "$NET" addr add 10.77.0.11/24 dev net0 && ip -n "$NET" addr add 10.77.0.12/24 dev net0 &&
      ip -n "$NET" addr add 10.77.0.13/24 dev net0 && ip -n "$NET" addr add 10.77.0.20/24 dev net0 &&
      ip -n "$NS" link set lab0 up && ip -n "$NET" link set net0 up; } || { down; die "could not build the namespaces"; }
    mkdir -p "/etc/netns/$NS"
    { printf '127.0.0.1 localhost\n::1 localhost ip6-localhost ip6-loopback\n'
      for name in $NAMES; do printf '10.77.0.20 %s\n' "$name"; done; } >"/etc/netns/$NS/hosts"
    # ALSA's default output becomes a WAV file, so spoken alerts can be measured.
    printf 'pcm.!default {\n    type file\n    slave.pcm "null"\n    file "%s"\n    format "wav"\n}\n' \
        "$LAB/speech.wav" >"$LAB/home/.asoundrc"
    cp "$ROOT/stubs/lab/asics.json" "$LAB/asics.json"
    ip netns exec "$NET" python3 "$ROOT/stubs/lab/asic.py" --state "$LAB/asics.json" \
        --cert "$LAB/ca/asic.crt" --key "$LAB/ca/asic.key" </dev/null >"$LAB/asic.log" 2>&1 9>&- &
    if [ -f "$ROOT/stubs/services/services.py" ]; then
        (cd "$ROOT" && exec ip netns exec "$NET" python3 stubs/services/services.py --bind 10.77.0.20 --port 443 \
            --cert .lab/ca/services.crt --key .lab/ca/services.key --data stubs/services/services.json \
            --feed .lab/feed) </dev/null >"$LAB/services.log" 2>&1 9>&- &
        answer https://rallevans.example/toolkit/update.json || { down; exit 1; }
    fi
    { answer http://10.77.0.11/ && answer http://10.77.0.12/ && answer https://10.77.0.13:8443/; } || { down; exit 1; }
}

# Runs a command inside the lab with its environment, under Xvfb when there is no display.
inside() {
    local xvfb=()
    [ -n "${DISPLAY:-}" ] || xvfb=(xvfb-run -a -s "-screen 0 1366x900x24")
    (cd "$ROOT" && exec ip netns exec "$NS" env -u XDG_CONFIG_HOME -u XDG_DATA_HOME HOME="$LAB/home" \
        RALLEVAN_DATA_DIR="$LAB/data" PATH="$ROOT/stubs/lab/bin:$PATH" MONO_IOMAP=all "${xvfb[@]}" "$@") 9>&-
}

run() {
    local rc
    trap 'down' EXIT
    up
    trap 'exit 130' INT TERM
    inside "$@"
    rc=$?
    down
    trap - EXIT INT TERM
    return $rc
}

build() {
    (cd "$ROOT" && dotnet build "$1" -c Release -nologo -v q) || die "build failed: $1"
}

command=${1:-}
[ $# -gt 0 ] && shift
mkdir -p "$LAB"
case "$command" in
up) lock; up ;;
down) lock; down ;;
run)
    [ $# -gt 0 ] || die "usage: lab.sh run CMD..."
    lock; run "$@"; exit $? ;;
test)
    build tests/RalleVan.Tests/RalleVan.Tests.csproj
    packages=$(dotnet nuget locals global-packages --list 2>/dev/null | sed -n 's/^global-packages: *//p')
    runner=$(ls "${NUGET_PACKAGES:-${packages:-$HOME/.nuget/packages}}"/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe 2>/dev/null | head -n 1)
    [ -n "$runner" ] || die "xunit.runner.console 2.9.3 is not in the NuGet packages folder"
    rm -f "$LAB/test-results.xml"
    lock
    run mono "$runner" "$ROOT/tests/RalleVan.Tests/bin/Release/net48/RalleVan.Tests.dll" -noshadow -xml "$LAB/test-results.xml"
    rc=$?
    counts=$(python3 -c '
import sys, xml.etree.ElementTree as tree
found = tree.parse(sys.argv[1]).getroot().iter("assembly")
total = [0, 0]
for item in found:
    total[0] += int(item.get("passed", 0))
    total[1] += int(item.get("failed", 0)) + int(item.get("errors", 0))
print(total[0], total[1])' "$LAB/test-results.xml" 2>/dev/null) || counts="0 0"
    set -- $counts
    echo "$1 passed, $2 failed"
    [ "$rc" = 0 ] && [ "$2" = 0 ] && [ -s "$LAB/test-results.xml" ] ;;
start)
    build src/RalleVan.csproj
    # An update closes the program and starts its new version inside the lab, so the lab (and its
    # Xvfb) stays until no copy of the program runs there.
    lock; run bash -c 'mono "$1"; rc=$?
        while ip netns pids '"$NS"' | xargs -r ps -o comm=,args= -p | grep -q "^mono[^ ]* .*RalleVan"; do sleep 1; done
        exit $rc' start "$ROOT/src/bin/Release/net48/RalleVan.exe"; exit $? ;;
selftest)
    build src/RalleVan.csproj
    rm -f "$LAB/data/native-check.txt"
    lock; run env RALLEVAN_LIVE_SELF_TEST=1 timeout 300 mono "$ROOT/src/bin/Release/net48/RalleVan.exe"
    cat "$LAB/data/native-check.txt" 2>/dev/null && echo || echo "lab: no native-check.txt was written"
    # The file may open with a byte order mark.
    sed -n '1{s/^\xEF\xBB\xBF//;p}' "$LAB/data/native-check.txt" 2>/dev/null | grep -q '^PASS' ;;
*) die "usage: lab.sh up|down|run CMD...|test|start|selftest" ;;
esac
