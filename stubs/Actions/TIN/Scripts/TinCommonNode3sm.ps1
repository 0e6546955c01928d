# Stand-in TIN provisioning script: installs the management console on the Windows client.
Write-Output "Console on $env:COMPUTERNAME"
