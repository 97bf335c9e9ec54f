#!/usr/bin/env bash
# Stand-in for the RFID card reader (a device): a linked pty pair made by socat is the reader's cable.
#   bash stubs/virtual-reader.sh /tmp/reader     -> /tmp/reader is the port to put in config.ini
#                                                   (PortName, or a meal type's key),
#                                                   /tmp/reader.card is the card side
#   printf '0012345678\r\n' > /tmp/reader.card   -> scans card 0012345678
# Mono opens the pty only with stubs/ptyserial.c preloaded (LD_PRELOAD=.../libptyserial.so).
exec socat "pty,raw,echo=0,link=$1" "pty,raw,echo=0,link=$1.card"
