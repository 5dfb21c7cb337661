#!/usr/bin/env python3
# Stand-in for modelserver.exe, the outside program that Common.MT.Modelserver starts to serve a model on a port.
# Install it as <exe folder>/modelserver.exe (executable). Called as
#     modelserver.exe -z <sync file> serve <mappingtable|mmkn|mmtcm|pdic> <model file>
# it checks that the model can be read, listens on a free TCP port and writes that port to the sync file (the
# handshake Modelserver waits for), then accepts connections until it is killed. It answers no model queries.
import os
import socket
import sys

args = sys.argv[1:]
sync = args[args.index('-z') + 1]
model = args[args.index('serve') + 2]
with open(model, 'rb'):
    pass
server = socket.socket()
server.bind(('', 0))
server.listen()
with open(sync + '.tmp', 'w') as f:
    f.write('%d\n' % server.getsockname()[1])
os.replace(sync + '.tmp', sync)
while True:
    server.accept()[0].close()
