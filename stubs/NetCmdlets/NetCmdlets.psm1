# Stand-in for the Windows NetAdapter and DnsClient cmdlets: the adapters and their IPv4 DNS servers
# are kept in $env:SystemRoot/adapters.json; an empty list stands for DNS from DHCP.
function Read-Adapters { Get-Content -Raw (Join-Path $env:SystemRoot 'adapters.json') | ConvertFrom-Json }

function Get-NetAdapter([switch]$Physical) { Read-Adapters }

function Get-DnsClientServerAddress([int]$InterfaceIndex, [string]$AddressFamily) {
    Read-Adapters | Where-Object ifIndex -eq $InterfaceIndex |
        ForEach-Object { [pscustomobject]@{ ServerAddresses = $_.DnsServers } }
}

function Set-DnsClientServerAddress([int]$InterfaceIndex, [string[]]$ServerAddresses,
        [switch]$ResetServerAddresses) {
    $adapters = @(Read-Adapters)
    $adapters | Where-Object ifIndex -eq $InterfaceIndex | ForEach-Object {
        $_.DnsServers = @(if (-not $ResetServerAddresses) { $ServerAddresses })
    }
    ConvertTo-Json -InputObject $adapters -Depth 3 | Set-Content (Join-Path $env:SystemRoot 'adapters.json')
}

function Clear-DnsClientCache {}
