# The operation id ties a Prepare to its Finish; what Prepare changed is kept under it until then.
$OperationFolder = "$env:ProgramData\PRITERIO\Connect"

function New-OperationId { [guid]::NewGuid().ToString('N') }

function Save-OperationState([string]$OperationId, $State) {
    New-Item -ItemType Directory -Force -Path $OperationFolder | Out-Null
    ConvertTo-Json $State | Set-Content -LiteralPath "$OperationFolder\$OperationId.json" -Encoding UTF8
}

function Read-OperationState([string]$OperationId) {
    Get-Content -LiteralPath "$OperationFolder\$OperationId.json" -Raw -Encoding UTF8 -ErrorAction Stop |
        ConvertFrom-Json
}

function Remove-OperationState([string]$OperationId) {
    Remove-Item -LiteralPath "$OperationFolder\$OperationId.json"
}
