#!/bin/sh
# Stand-in TIN provisioning script: installs the iSCSI initiator on the Linux client.
command -v iscsiadm >/dev/null || echo "iSCSI initiator needed"
