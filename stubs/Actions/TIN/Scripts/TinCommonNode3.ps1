# Stand-in TIN provisioning script: connects the Windows client to the appliance's iSCSI targets.
Start-Service MSiSCSI -ErrorAction SilentlyContinue
Set-Service MSiSCSI -StartupType Automatic -ErrorAction SilentlyContinue
