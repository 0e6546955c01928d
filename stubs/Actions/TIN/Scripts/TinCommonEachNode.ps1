# Stand-in TIN provisioning script: the settings every storage node of the appliance takes.
Set-Service -Name Dcsx -StartupType Automatic -ErrorAction SilentlyContinue
Enable-NetFirewallRule -DisplayGroup "File and Printer Sharing" -ErrorAction SilentlyContinue
