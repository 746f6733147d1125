#!/usr/bin/env bash
# The tests' news servers: two independent instances of Debian's INN (inn2) on loopback, each with
# its own spool and history; also installs par2, bsdtar (libarchive-tools) and gcc.
# Installs, configures and starts what is missing; safe to run again (as root, no stdin).
#
#   first server   127.0.0.1:119   innd, plain NNTP: localhost reads and posts without login (send
#                                  MODE READER first; innd then hands over to nnrpd).
#                  localhost:563   nnrpd -S, TLS, login required (480 before AUTHINFO).
#   second server  127.0.0.1:1119  and localhost:1563, the same, with its own articles: an article
#                                  posted to one server only answers 430 on the other.
#   login          reader / secret (281); a wrong password answers 481. Plain ports take it too.
#   TLS            a self-signed certificate for CN=localhost, SAN DNS:localhost, IP:127.0.0.1,
#                  trusted by the machine (/usr/local/share/ca-certificates/alnotec-localhost.crt).
#   group          alt.binaries.test on both.
#   posting        POST (340), then From, Newsgroups, Subject and Message-ID: <fresh id> headers, a
#                  blank line, the dot-stuffed body and "."; 240 when taken. BODY <id> serves it at
#                  once. Articles up to 10 MB (maxartsize, localmaxartsize).
set -euo pipefail
export DEBIAN_FRONTEND=noninteractive
[ "$(id -u)" = 0 ] || { echo "news-server.sh must run as root" >&2; exit 1; }

NEWS=/usr/lib/news/bin
CERT=/etc/news/localhost-cert.pem
KEY=/etc/news/localhost-key.pem
PASSWD=/etc/news/test-passwd
SECOND=/srv/news-second
installed() { [ "$(dpkg-query -W -f='${db:Status-Abbrev}' "$1" 2>/dev/null)" = "ii " ]; }

# Packages. inn2's post-install fails until inn.conf names a domain; then it is configured again.
missing=""
for p in inn2 par2 libarchive-tools gcc openssl; do installed "$p" || missing="$missing $p"; done
if [ -n "$missing" ]; then
    apt-get update -q
    apt-get install -y -q $missing || true
fi
grep -q '^domain:' /etc/news/inn.conf || sed -i 's/^#domain:.*/domain: localdomain/' /etc/news/inn.conf
grep -q '^domain:' /etc/news/inn.conf || echo 'domain: localdomain' >> /etc/news/inn.conf
installed inn2 || dpkg --configure -a
for p in inn2 par2 libarchive-tools gcc openssl; do installed "$p" || { echo "$p is not installed" >&2; exit 1; }; done

# Writes stdin to a file when it differs, and records that something changed.
changed=0
put() { local tmp; tmp=$(mktemp); cat > "$tmp"; if cmp -s "$tmp" "$1"; then rm -f "$tmp"; else mv "$tmp" "$1"; chmod 644 "$1"; changed=1; fi; }

# A self-signed certificate for localhost, trusted by the machine (OpenSSL's store, which .NET
# uses), and readable by user news.
if [ ! -s "$CERT" ] || [ ! -s "$KEY" ]; then
    openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -subj /CN=localhost \
        -addext "subjectAltName=DNS:localhost,IP:127.0.0.1" -keyout "$KEY" -out "$CERT" 2>/dev/null
    changed=1
fi
chown root:news "$CERT" "$KEY"; chmod 640 "$KEY"; chmod 644 "$CERT"
if ! cmp -s "$CERT" /usr/local/share/ca-certificates/alnotec-localhost.crt; then
    cp "$CERT" /usr/local/share/ca-certificates/alnotec-localhost.crt
    update-ca-certificates >/dev/null
fi

# The first server's inn.conf: TLS files and a larger article limit.
awk -v set="tlscertfile $CERT tlskeyfile $KEY maxartsize 10000000 localmaxartsize 10000000" '
    BEGIN { n = split(set, a, " "); for (i = 1; i < n; i += 2) want[a[i]] = a[i + 1] }
    { key = $0; sub(/:.*/, "", key) }
    key in want { print key ": " want[key]; done[key] = 1; next }
    { print }
    END { for (key in want) if (!(key in done)) print key ": " want[key] }' /etc/news/inn.conf \
    | put /etc/news/inn.conf

# timehash, not Debian's tradspool: tradspool readers load their group map once, so a reader
# started before a group's first article answers 430 for that group.
put /etc/news/storage.conf <<'EOF'
method timehash {
    newsgroups: *
    class: 0
}
EOF

# Reader logins: ckpasswd's password file; readers.conf (plain ports, localhost also without
# login) and readers-tls.conf (TLS ports, login only).
if ! grep -q '^reader:' "$PASSWD" 2>/dev/null; then
    echo "reader:$(openssl passwd -6 secret)" > "$PASSWD"
fi
chown root:news "$PASSWD"; chmod 640 "$PASSWD"
login='auth "login" {
    hosts: "*"
    auth: "ckpasswd -f '"$PASSWD"'"
}
access "reader" {
    users: "reader"
    newsgroups: "*"
    access: RPA
}'
put /etc/news/readers-tls.conf <<< "$login"
put /etc/news/readers.conf <<EOF
$login
auth "localhost" {
    hosts: "localhost, 127.0.0.1, ::1, stdin"
    default: "<localhost>"
}
access "localhost" {
    users: "<localhost>"
    newsgroups: "*"
    access: RPA
}
EOF

# The second server: a copy of the configuration with its own paths and port.
[ -d /etc/news-second ] || cp -a /etc/news /etc/news-second
for f in readers.conf readers-tls.conf storage.conf; do put /etc/news-second/$f < /etc/news/$f; done
sed -e "s|^pathetc:.*|pathetc: /etc/news-second|" -e "s|^port:.*|port: 1119|" \
    -e "s|^\(path[a-z]*: *\)/var/spool/news|\1$SECOND/spool|" -e "s|^\(path[a-z]*: *\)/var/lib/news|\1$SECOND/db|" \
    -e "s|^\(path[a-z]*: *\)/var/log/news|\1$SECOND/log|" -e "s|^\(path[a-z]*: *\)/run/news|\1/run/news-second|" \
    /etc/news/inn.conf | put /etc/news-second/inn.conf
install -d -o news -g news $SECOND $SECOND/db $SECOND/log $SECOND/log/OLD $SECOND/spool \
    $SECOND/spool/articles $SECOND/spool/overview $SECOND/spool/incoming $SECOND/spool/incoming/tmp \
    $SECOND/spool/outgoing $SECOND/spool/archive
if [ ! -f $SECOND/db/history.dir ]; then
    install -m 644 -o news -g news /usr/lib/news/examples/active /usr/lib/news/examples/newsgroups $SECOND/db
    su news -s /bin/sh -c "export INNCONF=/etc/news-second/inn.conf; $NEWS/makehistory && $NEWS/makedbz -i -o && touch $SECOND/db/active.times"
fi

# Starts one server: innd (rc.news) on its plain port, the group, then nnrpd with TLS. A changed
# configuration restarts what already runs.
serve() {
    local conf=$1 run=$2 db=$3 plain=$4 tls=$5
    local news="su news -s /bin/sh -c"
    # Running only while the pid names a live innd or nnrpd: a pid that is gone, a zombie left by a
    # killed server (empty command line) or a pid taken since by another process is not.
    running() { [ -s "$1" ] && grep -qa "$(basename "$1" | sed 's/[-.].*//')" "/proc/$(cat "$1")/cmdline" 2>/dev/null; }
    install -d -o news -g news -m 775 "$run"
    if running "$run/innd.pid" && [ $changed = 1 ]; then
        $news "INNCONF=$conf $NEWS/ctlinnd -t 30 shutdown restart" >/dev/null || true
        for _ in $(seq 50); do running "$run/innd.pid" || break; sleep 0.2; done
    fi
    running "$run/innd.pid" || $news "INNCONF=$conf $NEWS/rc.news" >/dev/null
    for _ in $(seq 100); do $news "INNCONF=$conf $NEWS/ctlinnd -t 2 mode" >/dev/null 2>&1 && break; sleep 0.2; done
    grep -q "^alt.binaries.test " "$db/active" ||
        $news "INNCONF=$conf $NEWS/ctlinnd newgroup alt.binaries.test y" >/dev/null
    if running "$run/nnrpd-$tls.pid" && [ $changed = 1 ]; then
        kill "$(cat "$run/nnrpd-$tls.pid")"
        for _ in $(seq 50); do running "$run/nnrpd-$tls.pid" || break; sleep 0.2; done
    fi
    running "$run/nnrpd-$tls.pid" || $news "INNCONF=$conf $NEWS/nnrpd -D -n -p $tls -S -c readers-tls.conf"
    for port in "$plain" "$tls"; do
        for _ in $(seq 100); do (exec 3<>/dev/tcp/127.0.0.1/"$port") 2>/dev/null && break; sleep 0.2; done
        (exec 3<>/dev/tcp/127.0.0.1/"$port") 2>/dev/null || { echo "nothing listens on $port" >&2; exit 1; }
    done
}
serve /etc/news/inn.conf /run/news /var/lib/news 119 563
serve /etc/news-second/inn.conf /run/news-second $SECOND/db 1119 1563
echo "news servers ready: innd on 119 and 1119, nnrpd with TLS on 563 and 1563"
