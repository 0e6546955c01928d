#!/bin/sh
# Stand-in TIN provisioning script: starts the dashboard container that charts the appliance.
command -v docker >/dev/null && docker ps >/dev/null 2>&1 || true
