#!/bin/bash
# Stand-in for the host service's console: says it is connected, then prints and records each
# command line ("init <name>") until its input closes. Builtins only, so no child process keeps
# the loader's pipes open.
echo "Stand-in host console connected"
while IFS= read -r line; do
    echo "$line" >> console-commands.log
    echo "Received: $line"
done
