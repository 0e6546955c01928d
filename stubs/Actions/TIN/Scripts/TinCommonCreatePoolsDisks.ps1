# Stand-in TIN provisioning script: makes a pool of each node's data disk and a mirrored virtual disk on them.
Get-Disk | Where-Object { $_.PartitionStyle -eq "RAW" } | ForEach-Object { Write-Output "Pool disk $($_.Number)" }
