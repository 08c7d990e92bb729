#!/usr/bin/env bash
# Installs Debian's slapd and ldap-utils, loads the test directory (.ci/ldap/directory.ldif, schema
# .ci/ldap/ad.schema) into a fresh database and starts slapd on ldap://127.0.0.1:$LDAP_PORT only.
# Run as root; idempotent: a slapd it started before is stopped and the directory made anew.
# The directory code finds it through JALRENIX_LDAP_SERVER (printed at the end).
set -euo pipefail
here="$(cd "$(dirname "${BASH_SOURCE[0]}")" && pwd)"
port="${LDAP_PORT:-3890}"
home="${LDAP_HOME:-/var/lib/jalrenix-ldap}"
base="DC=jalrenix,DC=test"

if ! dpkg -s slapd ldap-utils >/dev/null 2>&1; then
  # No configuration from the package: it must neither make its own database nor start a daemon.
  export DEBIAN_FRONTEND=noninteractive
  ours=""; [ -e /usr/sbin/policy-rc.d ] || { printf '#!/bin/sh\nexit 101\n' >/usr/sbin/policy-rc.d; chmod +x /usr/sbin/policy-rc.d; ours=1; }
  echo "slapd slapd/no_configuration boolean true" | debconf-set-selections
  apt-get update -qq
  apt-get install -y -qq --no-install-recommends slapd ldap-utils >/dev/null
  [ -z "$ours" ] || rm -f /usr/sbin/policy-rc.d
fi

if [ -f "$home/slapd.pid" ] && kill -0 "$(cat "$home/slapd.pid")" 2>/dev/null; then
  pid="$(cat "$home/slapd.pid")"
  kill "$pid"
  for _ in $(seq 50); do kill -0 "$pid" 2>/dev/null || break; sleep 0.1; done
fi
rm -rf "$home"
mkdir -p "$home/db"
cp "$here/ldap/ad.schema" "$home/"
cat > "$home/slapd.conf" <<EOF
include /etc/ldap/schema/core.schema
include /etc/ldap/schema/cosine.schema
include /etc/ldap/schema/inetorgperson.schema
include $home/ad.schema
pidfile $home/slapd.pid
argsfile $home/slapd.args
modulepath /usr/lib/ldap
moduleload back_mdb
database mdb
maxsize 16777216
suffix "$base"
rootdn "CN=Administrator,CN=Users,$base"
directory $home/db
index objectClass,sAMAccountName,member eq
access to dn.base="" by * read
access to dn.base="cn=Subschema" by * read
access to attrs=userPassword by self write by anonymous auth by * none
access to attrs=entry,objectClass,sAMAccountName,userPrincipalName by * read
access to * by users read by * none
EOF
slapadd -q -f "$home/slapd.conf" -l "$here/ldap/directory.ldif"
chown -R openldap:openldap "$home"
slapd -f "$home/slapd.conf" -h "ldap://127.0.0.1:$port/" -u openldap -g openldap

ok=""
for _ in $(seq 50); do
  if ldapsearch -x -H "ldap://127.0.0.1:$port" -s base -b "" namingContexts >/dev/null 2>&1; then ok=1; break; fi
  sleep 0.2
done
[ -n "$ok" ] || { echo "slapd did not answer on 127.0.0.1:$port" >&2; exit 1; }
n="$(ldapsearch -x -LLL -H "ldap://127.0.0.1:$port" -D "CN=Administrator,CN=Users,$base" -w 'Admin#Pass1' \
      -b "$base" '(objectClass=user)' dn | grep -c '^dn:')"
[ "$n" -ge 4 ] || { echo "test directory not loaded ($n users)" >&2; exit 1; }
echo "slapd on ldap://127.0.0.1:$port, $n accounts under $base"
echo "export JALRENIX_LDAP_SERVER=127.0.0.1:$port JALRENIX_LDAP_USER=admin JALRENIX_LDAP_PASSWORD='Admin#Pass1'"
