BeforeAll {
    $app = "$PSScriptRoot/../app"
    foreach ($lib in 'SessionCore', 'ConnectionCheck', 'HostsCore', 'ConnectionFlow') { . "$app/lib/$lib.ps1" }
}

Describe 'HostsCore' {
    It 'takes out only the entries that map PRITERIO''s host name' {
        $HostsPath = "$TestDrive/hosts"
        $entries = '203.0.113.10 connect.priterio.ru', '127.0.0.1 localhost CONNECT.PRITERIO.RU # local'
        $others = '# 203.0.113.10 connect.priterio.ru', '127.0.0.1 localhost', '203.0.113.11 connect.priterio.ru.example'
        Set-Content $HostsPath ($others[0], $entries[0], $others[1], $entries[1], $others[2])
        Get-PriterioHostsLines | Should -Be $entries
        Remove-PriterioHostsLines
        Get-Content $HostsPath | Should -Be $others
        Add-PriterioHostsLines $entries
        Get-PriterioHostsLines | Should -Be $entries
    }
}

Describe 'Test-PriterioConnection' {
    It 'is true when a local listener accepts and false on a closed port' {
        $listener = [System.Net.Sockets.TcpListener]::new([Net.IPAddress]::Loopback, 0)
        $listener.Start()
        $port = $listener.LocalEndpoint.Port
        Test-PriterioConnection -HostName 127.0.0.1 -Port $port | Should -BeTrue
        $listener.Stop()
        Test-PriterioConnection -HostName 127.0.0.1 -Port $port -TimeoutMilliseconds 2000 | Should -BeFalse
    }
}

Describe 'ConnectionFlow' {
    BeforeEach {
        $script:workerArguments = @()
        $script:exitCode = 0
        $env:PRITERIO_CONNECT_EXE = '/opt/PRITERIO Connect.exe'
        Mock Start-Process { $script:workerArguments += , $ArgumentList; [pscustomobject]@{ ExitCode = $script:exitCode } }
    }

    It 'runs Finish with the same id when the check fails' {
        Mock Test-PriterioConnection { $false }
        { Connect-Priterio '5F0D8C2A-3B1E-4C7A-9D2F-6E8B1A4C3D21' } | Should -Throw '*недоступен*'
        $prepare, $finish = $workerArguments
        $prepare[0..2] | Should -Be '--worker', 'Prepare', '5F0D8C2A-3B1E-4C7A-9D2F-6E8B1A4C3D21'
        $prepare[3] | Should -Match '^[a-f0-9]{32}$'
        $finish | Should -Be '--worker', 'Finish', '-', $prepare[3]
    }

    It 'stops at a worker step that exits non-zero' {
        $script:exitCode = 1
        Mock Test-PriterioConnection { $true }
        { Connect-Priterio '5F0D8C2A-3B1E-4C7A-9D2F-6E8B1A4C3D21' } | Should -Throw
        Should -Invoke Test-PriterioConnection -Times 0
    }
}

Describe 'Connect.xaml' {
    It 'names every control that Connect.ps1 looks up' {
        $lookup = Select-String -Path "$app/Connect.ps1" -Pattern 'foreach \(\$name in (.+)\)'
        $names = [regex]::Matches($lookup.Matches[0].Groups[1].Value, "'(\w+)'") | ForEach-Object { $_.Groups[1].Value }
        $named = ([xml](Get-Content -Raw "$app/Connect.xaml")).SelectNodes('//*[@*[local-name()="Name"]]') |
            ForEach-Object { $_.GetAttribute('Name', 'http://schemas.microsoft.com/winfx/2006/xaml') }
        $names | Should -Not -BeNullOrEmpty
        $names | ForEach-Object { $named | Should -Contain $_ }
    }
}
