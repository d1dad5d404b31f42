#!/usr/bin/env bash
# Stand-in for the lordalin.test domain controller (dc1.lordalin.test, Active Directory over LDAP):
# starts Debian's slapd on LORDALIN_LDAP_SERVER (default 127.0.0.1:3890) with the AD schema subset
# (ad.schema), AD's rootDSE values (rootdse.ldif) and the seed directory (seed.py).
# Idempotent: returns at once when slapd already answers; otherwise it starts slapd on a freshly seeded
# database. Data and config live in LORDALIN_LDAP_DIR (default /tmp/lordalin-ldap).
set -euo pipefail
HERE="$(cd "$(dirname "$0")" && pwd)"
SERVER="${LORDALIN_LDAP_SERVER:-127.0.0.1:3890}"
HOST="${SERVER%:*}"; PORT="${SERVER##*:}"
[ "$HOST" = "$SERVER" ] && PORT=389
DIR="${LORDALIN_LDAP_DIR:-/tmp/lordalin-ldap}"
URL="ldap://$HOST:$PORT/"
BASE="DC=lordalin,DC=test"

answers() { ldapsearch -x -H "$URL" -b "" -s base -LLL defaultNamingContext 2>/dev/null | grep -qi '^defaultNamingContext:'; }

if answers; then echo "slapd (stand-in AD) already answers on $URL"; exit 0; fi

SLAPD=$(command -v slapd || echo /usr/sbin/slapd)
# A slapd of ours that no longer answers is ended first (by its pid file).
if [ -f "$DIR/slapd.pid" ]; then kill "$(cat "$DIR/slapd.pid")" 2>/dev/null || true; sleep 0.2; fi
# Every start that has to launch slapd loads the seed anew, so each run begins from the same directory;
# the stand-in CA certificates in $DIR/certs are kept.
rm -rf "$DIR/db"
mkdir -p "$DIR/db" "$DIR/certs"
# The seed is loaded as the database's root DN; its password is made once per directory folder.
[ -s "$DIR/rootpw" ] || (umask 077; printf %s "$(openssl rand -hex 16)" > "$DIR/rootpw")
ROOTPW="$(cat "$DIR/rootpw")"

sed "s#@BASE@#$BASE#g" "$HERE/rootdse.ldif" > "$DIR/rootdse.ldif"
cat > "$DIR/slapd.conf" <<EOF
include         $HERE/ad.schema
pidfile         $DIR/slapd.pid
argsfile        $DIR/slapd.args
modulepath      /usr/lib/ldap
moduleload      back_mdb
moduleload      memberof
rootDSE         $DIR/rootdse.ldif
sizelimit       unlimited
loglevel        none

database        mdb
suffix          "$BASE"
rootdn          "CN=slapd-root,$BASE"
rootpw          $ROOTPW
directory       $DIR/db
maxsize         104857600
index           objectClass,cn,sAMAccountName,member eq
# Stand-in for a domain whose callers bind as domain administrators: every bind (also the anonymous
# one used when no credentials are given) may read and write; passwords serve only to check binds.
access to attrs=userPassword by anonymous auth by self write by * none
access to * by * write

overlay         memberof
memberof-group-oc group
memberof-member-ad member
memberof-memberof-ad memberOf
memberof-refint TRUE
EOF
"$SLAPD" -Tt -u -f "$DIR/slapd.conf" >/dev/null 2>"$DIR/slaptest.err" || { cat "$DIR/slaptest.err" >&2; exit 1; }

# Stand-in CA certificates and CRLs for the directory's AIA, NTAuth, Certification Authorities, CDP and
# Enrollment Services objects (made once per data folder).
make_ca() {
  local name="$1" d="$DIR/certs" store="${LORDALIN_CA_STORE:-/tmp/lordalin-ca}"
  # The stand-in CA's own certificate and CRL (stubs/ca, DER) when its store already holds them.
  if [ -s "$store/$name/$name.crt" ]; then
    cp "$store/$name/$name.crt" "$d/$name.cer"
    if [ -s "$store/$name/$name.crl" ]; then cp "$store/$name/$name.crl" "$d/$name.crl"; else rm -f "$d/$name.crl"; fi
    return 0
  fi
  [ -f "$d/$name.key" ] && [ -f "$d/$name.cer" ] && return 0
  openssl req -x509 -newkey rsa:2048 -nodes -keyout "$d/$name.key" -out "$d/$name.pem" -days 3650 \
    -subj "/DC=test/DC=lordalin/CN=$name" -addext "keyUsage=critical,keyCertSign,cRLSign,digitalSignature" \
    -addext "basicConstraints=critical,CA:TRUE" >/dev/null 2>&1
  openssl x509 -in "$d/$name.pem" -outform DER -out "$d/$name.cer"
  mkdir -p "$d/$name.db"; : > "$d/$name.db/index.txt"; echo 01 > "$d/$name.db/crlnumber"
  cat > "$d/$name.cnf" <<EOF
[ ca ]
default_ca = c
[ c ]
database = $d/$name.db/index.txt
crlnumber = $d/$name.db/crlnumber
default_md = sha256
default_crl_days = 7
EOF
  openssl ca -gencrl -batch -config "$d/$name.cnf" -keyfile "$d/$name.key" -cert "$d/$name.pem" \
    -out "$d/$name.crl.pem" >/dev/null 2>&1
  openssl crl -in "$d/$name.crl.pem" -outform DER -out "$d/$name.crl"
}

make_ca LORDALIN-CA1
make_ca LORDALIN-CA2
python3 "$HERE/seed.py" "$DIR/certs" > "$DIR/seed.ldif"

"$SLAPD" -f "$DIR/slapd.conf" -h "$URL"
for _ in $(seq 1 100); do answers && break; sleep 0.1; done
answers || { echo "slapd did not answer on $URL" >&2; exit 1; }

# Loaded through the running server (not slapadd) so that the memberof overlay fills memberOf.
ldapadd -x -H "$URL" -D "CN=slapd-root,$BASE" -y "$DIR/rootpw" -f "$DIR/seed.ldif" >"$DIR/seed.log" 2>&1 \
  || { tail -20 "$DIR/seed.log" >&2; exit 1; }
echo "slapd (stand-in AD, $BASE) answers on $URL"
