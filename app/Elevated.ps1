param([string]$Action, [string]$OperationId, [string]$AdapterGuid)
# Any failure ends the script with a non-zero exit code, which the launcher hands back.
$ErrorActionPreference = 'Stop'
foreach ($lib in 'SessionCore', 'DnsCore', 'ConnectionCheck', 'HostsCore') { . "$PSScriptRoot\lib\$lib.ps1" }

switch ($Action) {
    'Prepare' {
        # The adapter is found and its state saved before anything changes, so Finish can undo it.
        $adapter = Get-PriterioAdapter $AdapterGuid
        Save-OperationState $OperationId @{
            AdapterGuid = $AdapterGuid
            DnsServers = Get-AdapterDns $adapter
            HostsLines = Get-PriterioHostsLines
        }
        Set-AdapterDns $adapter $PublicDnsServers
        Remove-PriterioHostsLines
    }
    'Finish' {
        $state = Read-OperationState $OperationId
        Set-AdapterDns (Get-PriterioAdapter $state.AdapterGuid) $state.DnsServers
        Add-PriterioHostsLines $state.HostsLines
        Remove-OperationState $OperationId
    }
    'RepairDns' {
        $adapters = if ($AdapterGuid) { Get-PriterioAdapter $AdapterGuid } else { Get-NetAdapter -Physical }
        foreach ($adapter in $adapters) { Set-AdapterDns $adapter @() }
        Remove-PriterioHostsLines
    }
}
