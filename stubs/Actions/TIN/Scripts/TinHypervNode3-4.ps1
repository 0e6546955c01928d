# Stand-in TIN provisioning script (Hyper-V): serves the appliance's virtual disk to the Linux client.
param([string]$Client = "evvevex_linuxclient")
Write-Output "Serve to $Client"
