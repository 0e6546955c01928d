# Stand-in TIN provisioning script: on the second storage server, serves the Linux client's virtual disks to it on Hyper-V.
param([string]$Client = "evvevex_linuxclient")
Write-Output "Serving the virtual disks to $Client"
