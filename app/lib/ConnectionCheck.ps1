$PriterioHostName = 'connect.priterio.ru'

# True only when a TCP connection opens in time; a refusal or a failed lookup is false, not a throw.
function Test-PriterioConnection([string]$HostName = $PriterioHostName, [int]$Port = 443,
        [int]$TimeoutMilliseconds = 5000) {
    $client = New-Object System.Net.Sockets.TcpClient
    try {
        $client.ConnectAsync($HostName, $Port).Wait($TimeoutMilliseconds) -and $client.Connected
    } catch {
        $false
    } finally {
        $client.Close()
    }
}
