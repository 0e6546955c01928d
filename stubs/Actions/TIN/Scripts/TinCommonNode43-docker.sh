#!/bin/sh
# Stand-in TIN provisioning script: installs the container runtime on the Linux client.
command -v docker >/dev/null || echo "container runtime needed"
