#!/usr/bin/env bash
# Builds and runs the tests with the servers that they need on loopback: SMTP (aiosmtpd),
# FTP (pyftpdlib) and the HTTP stand-in in stubs/. The event log and what the servers
# receive land in one new folder, TRUEIP_TEST_DIR.
cd "$(dirname "$0")/.." || exit 1
export TRUEIP_TEST_DIR=$(mktemp -d)
export MONO_EVENTLOG_TYPE=local:$TRUEIP_TEST_DIR/eventlog
mkdir -p "$TRUEIP_TEST_DIR/ftp"
/usr/bin/python3 -m aiosmtpd -n -l 127.0.0.1:8025 -c aiosmtpd.handlers.Mailbox "$TRUEIP_TEST_DIR/mail" &
/usr/bin/python3 -m pyftpdlib -i 127.0.0.1 -p 2121 -w -d "$TRUEIP_TEST_DIR/ftp" -u trueip -P trueip 2>/dev/null &
/usr/bin/python3 stubs/checkip.py 8088 "$TRUEIP_TEST_DIR/requests.log" 2>/dev/null &
trap 'kill $(jobs -p)' EXIT
for port in 8025 2121 8088; do
    for try in $(seq 50); do
        (: </dev/tcp/127.0.0.1/$port) 2>/dev/null && break
        sleep 0.2
    done
done
dotnet test tests "$@"
