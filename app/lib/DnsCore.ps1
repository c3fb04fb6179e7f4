$PublicDnsServers = @('1.1.1.1', '8.8.8.8')

function Get-PriterioAdapters { Get-NetAdapter -Physical | Where-Object Status -eq 'Up' }

function Get-PriterioAdapter([string]$Guid) {
    # InterfaceGuid carries braces, the launcher passes the GUID without them.
    $adapter = Get-NetAdapter -Physical | Where-Object InterfaceGuid -eq "{$Guid}"
    if (-not $adapter) { throw "Сетевой адаптер $Guid не найден." }
    $adapter
}

function Get-AdapterDns($Adapter) {
    (Get-DnsClientServerAddress -InterfaceIndex $Adapter.ifIndex -AddressFamily IPv4).ServerAddresses
}

# An empty list hands the adapter back to DNS from DHCP.
function Set-AdapterDns($Adapter, [string[]]$Servers) {
    if ($Servers) {
        Set-DnsClientServerAddress -InterfaceIndex $Adapter.ifIndex -ServerAddresses $Servers
    } else {
        Set-DnsClientServerAddress -InterfaceIndex $Adapter.ifIndex -ResetServerAddresses
    }
    Clear-DnsClientCache
}
