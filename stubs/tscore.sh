#!/usr/bin/env bash
# Stand-in for the scoring server: sends the one TScore datagram given as its argument to the
# tablet app on this machine, UDP 127.0.0.1:11001, as the server broadcasts it to a panel.
# Example: bash stubs/tscore.sh 'TScore|Next|1|9|2|101'
set -e
printf '%s' "$1" > /dev/udp/127.0.0.1/11001
