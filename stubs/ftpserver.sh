#!/bin/sh
# Stand-in for the update FTP server: pyftpdlib serving FOLDER read-only on 127.0.0.1:21 with the code's login,
# reached under the code's host name through /etc/hosts.
grep -q ' usb.updates.example$' /etc/hosts || echo '127.0.0.1 usb.updates.example' >> /etc/hosts
exec /usr/bin/python3 -m pyftpdlib -i 127.0.0.1 -p 21 -d "$1" -u '<FTP_USER>' -P '<FTP_PASSWORD>'
