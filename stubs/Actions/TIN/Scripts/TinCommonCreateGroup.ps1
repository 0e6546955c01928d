# Stand-in TIN provisioning script: joins the two storage nodes into one EvveVex server group.
param([string[]]$Nodes = @("evvevex_hvsan1", "evvevex_hvsan2"))
Write-Output "Server group of $($Nodes -join ", ")"
