#!/usr/bin/env bash
# Mail servers for the e-mail tests (issue J), on 127.0.0.1 only, started without systemd:
#   dovecot (IMAP 143 with IDLE, plaintext auth, LMTP 24, SASL for postfix 12345), user jnuser/jnpass,
#   maildir /var/mail/jalrenix/jnuser/Maildir, folders INBOX, INBOX/SRIn, INBOX/SRDone (the product's defaults);
#   postfix (SMTP 25, AUTH via dovecot, mail for jnuser@localhost / @jalrenix.test handed to dovecot LMTP).
# Idempotent; run as root. Env: MAIL_USER, MAIL_PASS.
set -euo pipefail
U="${MAIL_USER:-jnuser}"; P="${MAIL_PASS:-jnpass}"
DC=/etc/dovecot/jalrenix.conf; PW=/etc/dovecot/jalrenix.passwd; HOMES=/var/mail/jalrenix

if ! dpkg -s dovecot-imapd dovecot-lmtpd postfix >/dev/null 2>&1; then
  export DEBIAN_FRONTEND=noninteractive
  ours=""; [ -e /usr/sbin/policy-rc.d ] || { printf '#!/bin/sh\nexit 101\n' >/usr/sbin/policy-rc.d; chmod +x /usr/sbin/policy-rc.d; ours=1; }
  echo "postfix postfix/main_mailer_type select No configuration" | debconf-set-selections
  apt-get update -qq
  apt-get install -y -qq --no-install-recommends dovecot-imapd dovecot-lmtpd postfix >/dev/null
  [ -z "$ours" ] || rm -f /usr/sbin/policy-rc.d
fi

getent group vmail >/dev/null || groupadd --system vmail
getent passwd vmail >/dev/null || useradd --system -g vmail -d "$HOMES" -s /usr/sbin/nologin vmail
VU=$(id -u vmail); VG=$(getent group vmail | cut -d: -f3)
mkdir -p "$HOMES/$U"; chown -R vmail:vmail "$HOMES"
echo "$U:{PLAIN}$P:$VU:$VG::$HOMES/$U::" >"$PW"; chown root:dovecot "$PW"; chmod 640 "$PW"

cat >"$DC" <<EOF
protocols = imap lmtp
listen = 127.0.0.1
ssl = no
disable_plaintext_auth = no
auth_mechanisms = plain login
first_valid_uid = $VU
first_valid_gid = $VG
mail_location = maildir:~/Maildir
log_path = /var/log/dovecot-jalrenix.log
namespace inbox {
  inbox = yes
  separator = /
}
passdb {
  driver = passwd-file
  args = scheme=PLAIN username_format=%n $PW
}
userdb {
  driver = passwd-file
  args = username_format=%n $PW
}
service imap-login {
  inet_listener imap {
    address = 127.0.0.1
    port = 143
  }
  inet_listener imaps {
    port = 0
  }
}
service lmtp {
  inet_listener lmtp {
    address = 127.0.0.1
    port = 24
  }
}
service auth {
  inet_listener {
    address = 127.0.0.1
    port = 12345
  }
}
EOF

# running = pid alive and not a zombie (PID 1 here may not reap at once)
alive() { [ -n "$1" ] && [ -r "/proc/$1/stat" ] && ! grep -q '^[0-9]* ([^)]*) Z' "/proc/$1/stat"; }
wait_port() { for i in $(seq 50); do (exec 3<>/dev/tcp/127.0.0.1/$1) 2>/dev/null && return 0; sleep 0.2; done; echo "nothing on 127.0.0.1:$1" >&2; return 1; }
pf=/run/dovecot/master.pid
if alive "$(cat $pf 2>/dev/null)"; then dovecot -c "$DC" reload; else rm -f $pf; dovecot -c "$DC"; fi
wait_port 143
for f in INBOX/SRIn INBOX/SRDone; do
  doveadm -c "$DC" mailbox create -u "$U" -s "$f" 2>/dev/null || doveadm -c "$DC" mailbox subscribe -u "$U" "$f"
done

cat >/etc/postfix/main.cf <<EOF
compatibility_level = 3.6
myhostname = mail.jalrenix.test
mydomain = jalrenix.test
myorigin = \$mydomain
inet_interfaces = 127.0.0.1
inet_protocols = ipv4
mydestination =
mynetworks = 127.0.0.0/8
alias_maps =
alias_database =
local_recipient_maps =
virtual_mailbox_domains = localhost jalrenix.test
virtual_transport = lmtp:inet:127.0.0.1:24
default_transport = error:no delivery outside this machine
relay_transport = error:no delivery outside this machine
smtpd_sasl_auth_enable = yes
smtpd_sasl_type = dovecot
smtpd_sasl_path = inet:127.0.0.1:12345
smtpd_relay_restrictions = permit_mynetworks permit_sasl_authenticated reject_unauth_destination
smtpd_tls_security_level = none
smtp_tls_security_level = none
maillog_file = /var/log/postfix.log
EOF
[ -f /etc/postfix/master.cf ] || cp /usr/share/postfix/master.cf.dist /etc/postfix/master.cf
postconf -F '*/*/chroot = n'
if postfix status >/dev/null 2>&1; then postfix reload >/dev/null 2>&1; else postfix start >/dev/null 2>&1; fi
wait_port 25
echo "mail: IMAP 127.0.0.1:143, SMTP 127.0.0.1:25, user $U@localhost"
