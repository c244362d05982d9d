#!/bin/bash
# Starts the real ejabberd (Debian package) as Valsaza's presence server: not a stand-in. It runs
# with ejabberd.yml and ejabberdctl.cfg from this folder, spool and logs in
# ${VALSAZA_SERVERS_DIR:-/tmp/valsaza-servers}/ejabberd; registers every account of the sync
# stand-in (stubs/syncserver/data/<username>/password) and makes the Location dialog's rooms.
# "start.sh stop" stops it. Runs as root (Debian's ejabberdctl switches to the ejabberd user).
set -euo pipefail

HERE="$(cd "$(dirname "$0")" && pwd)"
DIR="${VALSAZA_SERVERS_DIR:-/tmp/valsaza-servers}/ejabberd"
CONF="$DIR/conf"
HOST=localhost
MUC=conference.localhost
# Location rooms: the title is the name the Location dialog lists; the room id is what
# JabberMgr.GetRoomID makes of it (spaces removed, lower case).
ROOMS=("Cafe" "Library")

ctl() {
	/usr/sbin/ejabberdctl --config-dir "$CONF" --ctl-config "$CONF/ejabberdctl.cfg" \
		--logs "$DIR/logs" --spool "$DIR/spool" "$@"
}

if [ "${1:-}" = "stop" ]; then
	if [ -f "$CONF/cookie" ] && ctl status >/dev/null 2>&1; then
		ctl stop >/dev/null
		ctl stopped
	fi
	exit 0
fi

# A system ejabberd (started by apt) holds port 5222: stop it.
if epmd -names 2>/dev/null | grep -q "^name ejabberd at"; then
	service ejabberd stop >/dev/null 2>&1 || /usr/sbin/ejabberdctl stop >/dev/null 2>&1 || true
	/usr/sbin/ejabberdctl stopped >/dev/null 2>&1 || true
fi

mkdir -p "$CONF" "$DIR/spool" "$DIR/logs"
cp "$HERE/ejabberd.yml" "$HERE/ejabberdctl.cfg" /etc/ejabberd/inetrc "$CONF/"
# The module for the directory reply, loaded from $CONF (-pa in ejabberdctl.cfg).
erlc -I /usr/lib/erlang/lib/p1_xmpp-*/include -o "$CONF" "$HERE/mod_valsaza_rooms.erl"
[ -s "$CONF/cookie" ] || head -c 24 /dev/urandom | base64 | tr -dc 'A-Za-z0-9' > "$CONF/cookie"
chmod 400 "$CONF/cookie"
chown -R ejabberd:ejabberd "$DIR"

if ! ctl status >/dev/null 2>&1; then
	ctl start
	ctl started
fi

# Accounts: registered again when the password differs from the one registered last time.
mkdir -p "$DIR/accounts"
users="$(ctl registered_users "$HOST")"
for f in "$HERE"/../syncserver/data/*/password; do
	[ -f "$f" ] || continue
	user="$(basename "$(dirname "$f")")"
	password="$(head -n 1 "$f" | tr -d '\r')"
	if grep -qx "$user" <<<"$users"; then
		[ "$password" = "$(cat "$DIR/accounts/$user" 2>/dev/null)" ] && continue
		ctl unregister "$user" "$HOST" >/dev/null
	fi
	ctl register "$user" "$HOST" "$password" >/dev/null
	printf '%s\n' "$password" > "$DIR/accounts/$user"
done

rooms="$(ctl muc_online_rooms "$MUC")"
for title in "${ROOMS[@]}"; do
	room="$(tr -d ' ' <<<"$title" | tr '[:upper:]' '[:lower:]')"
	grep -qx "$room@$MUC" <<<"$rooms" && continue
	ctl create_room "$room" "$MUC" "$HOST"
	ctl change_room_option "$room" "$MUC" title "$title"
	ctl change_room_option "$room" "$MUC" persistent true
	ctl change_room_option "$room" "$MUC" public true
done
echo "ejabberd: running on $HOST:5222 (rooms on $MUC), logs in $DIR/logs"
