#!/bin/sh
# Stand-in TIN provisioning script: logs the Linux client in to the appliance's iSCSI target and mounts its disk.
iscsiadm -m discovery -t sendtargets -p evvevex_hvsan2 2>/dev/null || true
