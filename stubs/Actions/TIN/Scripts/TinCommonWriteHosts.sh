#!/bin/sh
# Stand-in TIN provisioning script: adds the appliance's machines (TinMachines.txt beside it) to this guest's hosts file.
while read -r name; do getent hosts "$name" >> /etc/hosts; done < "$(dirname "$0")/TinMachines.txt"
