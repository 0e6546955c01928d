# Stand-in TIN provisioning script: adds the appliance's machines (TinMachines.txt beside it) to this guest's hosts file.
param([string]$List = (Join-Path $PSScriptRoot "TinMachines.txt"))
foreach ($name in Get-Content $List) { $address = (Resolve-DnsName $name -Type A -ErrorAction SilentlyContinue | Select-Object -First 1).IPAddress; if ($address) { Add-Content "$env:SystemRoot\System32\drivers\etc\hosts" "$address`t$name" } }
