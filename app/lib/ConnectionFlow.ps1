# Each step runs the launcher again as a worker with administrator rights and waits for it.
function Invoke-WorkerStep([string]$Action, [string]$AdapterGuid, [string]$OperationId) {
    $process = Start-Process -FilePath $env:PRITERIO_CONNECT_EXE -Verb RunAs -Wait -PassThru `
        -ArgumentList '--worker', $Action, $AdapterGuid, $OperationId
    if ($process.ExitCode -ne 0) { throw "Операция $Action не выполнена (код $($process.ExitCode))." }
}

# Returns the operation id that Disconnect-Priterio needs.
function Connect-Priterio([string]$AdapterGuid) {
    $operationId = New-OperationId
    Invoke-WorkerStep Prepare $AdapterGuid $operationId
    if (-not (Test-PriterioConnection)) {
        Invoke-WorkerStep Finish '-' $operationId
        throw 'Сервер PRITERIO недоступен. Настройки сети возвращены.'
    }
    $operationId
}

function Disconnect-Priterio([string]$OperationId) { Invoke-WorkerStep Finish '-' $OperationId }

function Repair-PriterioDns([string]$AdapterGuid) { Invoke-WorkerStep RepairDns $AdapterGuid (New-OperationId) }
