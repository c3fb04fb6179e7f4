# Runs the built exe through stubs/start on a copy of the stand-in Windows folder.
Describe 'PRITERIO Connect.exe' {
    BeforeAll {
        $start = "$PSScriptRoot/../stubs/start"
        $adapterGuid = '5F0D8C2A-3B1E-4C7A-9D2F-6E8B1A4C3D21'
        $operationId = '0123456789abcdef0123456789abcdef'
        function Invoke-Launcher { & $start @args 2>&1 | Out-Null; $LASTEXITCODE }
        function Get-Machine { Get-Content -Raw "$env:SystemRoot/adapters.json", $hostsPath }
    }

    BeforeEach {
        rm -rf $TestDrive/*
        cp -r "$PSScriptRoot/../stubs/windows" $TestDrive
        $env:SystemRoot = "$TestDrive/windows"
        $env:ProgramData = "$TestDrive/ProgramData"
        $hostsPath = "$env:SystemRoot/System32/drivers/etc/hosts"
        $statePath = "$env:ProgramData/PRITERIO/Connect/$operationId.json"
        $before = Get-Machine
    }

    Context 'worker' {
        It 'Prepare switches the adapter to the public resolvers and takes the hosts line out; Finish gives both back' {
            Invoke-Launcher --worker Prepare $adapterGuid $operationId | Should -Be 0
            $adapters = Get-Content -Raw "$env:SystemRoot/adapters.json" | ConvertFrom-Json
            $adapters[0].DnsServers | Should -Be '1.1.1.1', '8.8.8.8'
            $hostsPath | Should -Not -FileContentMatch 'connect\.priterio\.ru'
            $statePath | Should -Exist

            Invoke-Launcher --worker Finish - $operationId | Should -Be 0
            Get-Machine | Should -Be $before
            $statePath | Should -Not -Exist
        }

        It 'RepairDns with - puts every adapter back on DHCP and takes the hosts line out' {
            Invoke-Launcher --worker RepairDns - $operationId | Should -Be 0
            (Get-Content -Raw "$env:SystemRoot/adapters.json" | ConvertFrom-Json).DnsServers | Should -BeNullOrEmpty
            $hostsPath | Should -Not -FileContentMatch 'connect\.priterio\.ru'
        }

        It 'fails with nothing changed for an unknown id or an unknown adapter' {
            Invoke-Launcher --worker Finish - $operationId | Should -Not -Be 0
            Invoke-Launcher --worker Prepare 00000000-0000-0000-0000-000000000000 $operationId | Should -Not -Be 0
            Get-Machine | Should -Be $before
            $statePath | Should -Not -Exist
        }

        It 'refuses malformed arguments with exit code 1' {
            Invoke-Launcher --worker Connect $adapterGuid $operationId | Should -Be 1
            Invoke-Launcher --worker Prepare - $operationId | Should -Be 1
            Invoke-Launcher --worker Finish - 0123456789ABCDEF0123456789ABCDEF | Should -Be 1
            Invoke-Launcher --worker Finish - | Should -Be 1
            Get-Machine | Should -Be $before
        }
    }

    Context 'self-test' {
        It 'writes self-test.txt after running the unpacked Connect.ps1, with no network change' {
            Invoke-Launcher --self-test "$TestDrive/self-test" | Should -Be 1
            $report = Get-Content -Raw "$TestDrive/self-test/self-test.txt"
            $report | Should -Match 'Embedded payload: 14 files'
            $report | Should -Match 'Network settings changed: no'
            # Only WPF is missing here, so the script stops where it loads it.
            $report | Should -Match 'Connect\.ps1:\d+[\s\S]*PresentationFramework'
            Get-Machine | Should -Be $before
        }
    }
}
