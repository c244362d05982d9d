#!/usr/bin/env bash
# Starts the servers that stand in for Valsaza's hosts here: the sync server stand-in
# (stubs/syncserver, HTTPS on 127.0.0.1:443 with a trusted self-signed certificate for localhost)
# and then, when present, ejabberd (stubs/ejabberd/start.sh).
#   stubs/start-servers.sh         (re)start them; the sync stand-in gets a fresh copy of the
#                                  accounts in stubs/syncserver/data
#   stubs/start-servers.sh stop    stop them
# Files (build, certificate, running copy of the accounts, pid, log) go to $VALSAZA_SERVERS_DIR
# (default /tmp/valsaza-servers); the port is $VALSAZA_SYNC_PORT (default 443).
set -euo pipefail

STUBS="$(cd "$(dirname "${BASH_SOURCE[0]}")" && pwd)"
DIR="${VALSAZA_SERVERS_DIR:-/tmp/valsaza-servers}"
PORT="${VALSAZA_SYNC_PORT:-443}"
PIDFILE="$DIR/syncserver.pid"
TRUSTED=/usr/local/share/ca-certificates/valsaza-localhost.crt

stop_sync() {
	if [ -f "$PIDFILE" ]; then
		local pid
		pid="$(cat "$PIDFILE")"
		if kill "$pid" 2>/dev/null; then
			for _ in $(seq 50); do kill -0 "$pid" 2>/dev/null || break; sleep 0.1; done
			echo "sync server stand-in stopped (pid $pid)"
		fi
		rm -f "$PIDFILE"
	fi
}

run_ejabberd() {
	if [ -f "$STUBS/ejabberd/start.sh" ]; then
		bash "$STUBS/ejabberd/start.sh" "$@"
	fi
}

if [ "${1:-}" = "stop" ]; then
	stop_sync
	run_ejabberd stop
	exit 0
fi

mkdir -p "$DIR"

# Build the stand-in when it is missing or older than its sources.
if [ ! -f "$DIR/bin/SyncServer.exe" ] || [ -n "$(find "$STUBS/syncserver" -maxdepth 1 -name 'SyncServer.*' -newer "$DIR/bin/SyncServer.exe")" ]; then
	dotnet build "$STUBS/syncserver/SyncServer.csproj" -nologo -v q -o "$DIR/bin" \
		-p:BaseIntermediateOutputPath="$DIR/obj/" >"$DIR/build.log" 2>&1 || { cat "$DIR/build.log"; exit 1; }
fi

# A self-signed certificate for localhost, made once and trusted by the system. Mono's TLS reads
# its own copy of the system store (/usr/share/.mono/new-certs), which update-ca-certificates fills
# through cert-sync (package ca-certificates-mono); when a certificate of the same subject is
# replaced, that pass drops the new one, so cert-sync runs once more. PKCS#12 with SHA-1/3DES,
# which Mono reads.
if [ ! -f "$DIR/localhost.p12" ]; then
	openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -subj "/CN=localhost" \
		-addext "subjectAltName=DNS:localhost" -keyout "$DIR/localhost.key" -out "$DIR/localhost.crt" 2>/dev/null
	openssl pkcs12 -export -in "$DIR/localhost.crt" -inkey "$DIR/localhost.key" -out "$DIR/localhost.p12" \
		-certpbe PBE-SHA1-3DES -keypbe PBE-SHA1-3DES -macalg sha1 -passout pass:valsaza
fi
if ! cmp -s "$DIR/localhost.crt" "$TRUSTED"; then
	cp "$DIR/localhost.crt" "$TRUSTED"
	update-ca-certificates >/dev/null 2>&1
	cert-sync --quiet /etc/ssl/certs/ca-certificates.crt >/dev/null
fi

# (Re)start the stand-in on a fresh copy of the accounts.
stop_sync
rm -rf "$DIR/data"
cp -r "$STUBS/syncserver/data" "$DIR/data"
nohup mono "$DIR/bin/SyncServer.exe" "$PORT" "$DIR/data" "$DIR/localhost.p12" >"$DIR/syncserver.log" 2>&1 </dev/null &
echo $! >"$PIDFILE"

for i in $(seq 100); do
	if ! kill -0 "$(cat "$PIDFILE")" 2>/dev/null; then
		cat "$DIR/syncserver.log"
		echo "sync server stand-in failed to start" >&2
		exit 1
	fi
	(exec 3<>"/dev/tcp/127.0.0.1/$PORT") 2>/dev/null && break
	[ "$i" -lt 100 ] || { echo "sync server stand-in does not answer on port $PORT" >&2; exit 1; }
	sleep 0.2
done
echo "sync server stand-in on https://localhost:$PORT/sync-site/sync (pid $(cat "$PIDFILE"), log $DIR/syncserver.log, accounts $DIR/data)"

run_ejabberd
