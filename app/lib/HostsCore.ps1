# A hosts entry for PRITERIO's host name overrides DNS, so such lines are taken out while connected.
$HostsPath = "$env:SystemRoot\System32\drivers\etc\hosts"

function Test-PriterioHostsLine([string]$Line) {
    $fields = @(($Line -replace '#.*', '').Trim() -split '\s+')
    $fields.Count -gt 1 -and $fields[1..($fields.Count - 1)] -contains $PriterioHostName
}

function Get-PriterioHostsLines {
    Get-Content -LiteralPath $HostsPath | Where-Object { Test-PriterioHostsLine $_ }
}

# ASCII, because Windows PowerShell's UTF8 writes a BOM that the resolver misreads.
function Remove-PriterioHostsLines {
    $kept = Get-Content -LiteralPath $HostsPath | Where-Object { -not (Test-PriterioHostsLine $_) }
    Set-Content -LiteralPath $HostsPath -Value $kept -Encoding Ascii
}

function Add-PriterioHostsLines([string[]]$Lines) {
    if ($Lines) { Add-Content -LiteralPath $HostsPath -Value $Lines -Encoding Ascii }
}
