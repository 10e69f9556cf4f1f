#!/usr/bin/env bash
# Starts the object-tier stand-ins for tests on free 127.0.0.1 ports, runs COMMAND with their
# addresses in the environment, stops them after and exits with COMMAND's status.
#   S3: moto; Azure Blob: Azurite (npm, installed into stubs/.azurite on first use); GCS: gcs_standin.py.
# Exports SELRORO_S3_URL, SELRORO_AZURE_URL (account endpoint), SELRORO_GCS_URL, SELRORO_GCS_TOKEN.
# Usage: stubs/standins.sh COMMAND [ARGS...]
set -uo pipefail

AZURITE_VERSION=3.37.0
here="$(cd "$(dirname "${BASH_SOURCE[0]}")" && pwd)"
azurite_dir="$here/.azurite"
azurite_bin="$azurite_dir/node_modules/.bin/azurite-blob"

if [ $# -eq 0 ]; then
    echo "usage: $0 COMMAND [ARGS...]" >&2
    exit 2
fi

# A fresh machine lacks Azurite; a changed pin reinstalls it.
installed="$(node -p "require('$azurite_dir/node_modules/azurite/package.json').version" 2>/dev/null || true)"
if [ ! -x "$azurite_bin" ] || [ "$installed" != "$AZURITE_VERSION" ]; then
    echo "standins: installing azurite@$AZURITE_VERSION into $azurite_dir" >&2
    mkdir -p "$azurite_dir"
    if ! npm install --prefix "$azurite_dir" --no-audit --no-fund --loglevel=error "azurite@$AZURITE_VERSION" >&2; then
        echo "standins: npm install of azurite failed" >&2
        exit 1
    fi
fi

work="$(mktemp -d)"
pids=()
cleanup() {
    for pid in "${pids[@]}"; do kill "$pid" 2>/dev/null; done
    for pid in "${pids[@]}"; do wait "$pid" 2>/dev/null; done
    rm -rf "$work"
}
trap cleanup EXIT
trap 'exit 130' INT
trap 'exit 143' TERM

# Three distinct free ports: all are held open until each is picked.
read -r s3_port azure_port gcs_port < <(python3 -c '
import socket
socks = [socket.socket() for _ in range(3)]
for s in socks: s.bind(("127.0.0.1", 0))
print(*(s.getsockname()[1] for s in socks))')

export SELRORO_GCS_TOKEN="$(python3 -c 'import secrets; print(secrets.token_hex(16))')"

python3 -m moto.server -H 127.0.0.1 -p "$s3_port" >"$work/moto.log" 2>&1 &
pids+=($!)
# In memory; run from the temp folder so nothing it might write lands in the work tree.
(cd "$work" && exec "$azurite_bin" --blobHost 127.0.0.1 --blobPort "$azure_port" --inMemoryPersistence \
    --silent --skipApiVersionCheck --disableTelemetry) >"$work/azurite.log" 2>&1 &
pids+=($!)
python3 "$here/gcs_standin.py" "$gcs_port" >"$work/gcs.log" 2>&1 &
pids+=($!)

# "Answers" means any HTTP response, an error status included.
wait_for() { # NAME PID URL LOG
    for _ in $(seq 1 600); do
        if ! kill -0 "$2" 2>/dev/null; then
            echo "standins: $1 exited at start:" >&2
            tail -n 20 "$4" >&2
            exit 1
        fi
        code="$(curl -s -o /dev/null -m 2 -w '%{http_code}' "$3")"
        [ "$code" != "000" ] && return 0
        sleep 0.1
    done
    echo "standins: $1 did not answer at $3 within 60s" >&2
    tail -n 20 "$4" >&2
    exit 1
}
wait_for moto "${pids[0]}" "http://127.0.0.1:$s3_port/" "$work/moto.log"
wait_for azurite "${pids[1]}" "http://127.0.0.1:$azure_port/devstoreaccount1?comp=list" "$work/azurite.log"
wait_for gcs "${pids[2]}" "http://127.0.0.1:$gcs_port/" "$work/gcs.log"

export SELRORO_S3_URL="http://127.0.0.1:$s3_port"
export SELRORO_AZURE_URL="http://127.0.0.1:$azure_port/devstoreaccount1"
export SELRORO_GCS_URL="http://127.0.0.1:$gcs_port"

"$@"
status=$?
exit "$status"
