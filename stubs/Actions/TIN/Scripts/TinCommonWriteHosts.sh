#!/bin/sh
# Stand-in TIN provisioning script: adds the appliance's machines (TinMachines.txt beside it) to this guest's hosts file.
dir=$(dirname "$0")
while read -r name; do address=$(getent hosts "$name" | cut -d" " -f1); [ -n "$address" ] && printf "%s\t%s\n" "$address" "$name" >> /etc/hosts; done < "$dir/TinMachines.txt"
