param([string]$RenderPreview, [switch]$UiSmokeTest)
$ErrorActionPreference = 'Stop'
Add-Type -AssemblyName PresentationFramework
foreach ($lib in 'SessionCore', 'DnsCore', 'ConnectionCheck', 'ConnectionFlow') { . "$PSScriptRoot\lib\$lib.ps1" }

$xaml = [xml](Get-Content -LiteralPath "$PSScriptRoot\Connect.xaml" -Raw -Encoding UTF8)
$window = [Windows.Markup.XamlReader]::Load((New-Object System.Xml.XmlNodeReader $xaml))
$controls = @{}
foreach ($name in 'LogoImage', 'AdapterList', 'StatusText', 'ConnectButton', 'DisconnectButton', 'RepairButton') {
    $controls[$name] = $window.FindName($name)
    if (-not $controls[$name]) { throw "В окне нет элемента $name." }
}
$assets = "$PSScriptRoot\assets"
$window.Icon = [Windows.Media.Imaging.BitmapFrame]::Create([Uri]"$assets\priterio.ico")
$controls.LogoImage.Source = [Windows.Media.Imaging.BitmapFrame]::Create([Uri]"$assets\priterio-logo.png")
$window.FontFamily = New-Object Windows.Media.FontFamily (([Uri]"$assets\fonts\").AbsoluteUri + '#Montserrat')
$controls.AdapterList.ItemsSource = @(Get-PriterioAdapters)
$controls.AdapterList.SelectedIndex = 0

# The outcome or the error of a step goes to the status text; nothing is thrown at the user.
function Invoke-UiStep([scriptblock]$Step, [string]$Done) {
    try {
        & $Step
        $controls.StatusText.Text = $Done
    } catch {
        $controls.StatusText.Text = $_.Exception.Message
    }
}

function Get-SelectedAdapterGuid {
    if (-not $controls.AdapterList.SelectedItem) { throw 'Выберите сетевой адаптер.' }
    $controls.AdapterList.SelectedItem.InterfaceGuid.Trim('{}')
}

$script:operationId = $null
$controls.ConnectButton.Add_Click({
    Invoke-UiStep { $script:operationId = Connect-Priterio (Get-SelectedAdapterGuid) } 'Подключено к PRITERIO.'
})
$controls.DisconnectButton.Add_Click({
    Invoke-UiStep {
        if (-not $script:operationId) { throw 'Подключение не установлено.' }
        Disconnect-Priterio $script:operationId
        $script:operationId = $null
    } 'Отключено от PRITERIO.'
})
$controls.RepairButton.Add_Click({
    Invoke-UiStep { Repair-PriterioDns (Get-SelectedAdapterGuid) } 'DNS восстановлен.'
})
# Closing while connected gives the network settings back first.
$window.Add_Closing({ if ($script:operationId) { Disconnect-Priterio $script:operationId } })

if ($RenderPreview) {
    $root = $window.Content
    $size = New-Object Windows.Size $window.Width, $window.Height
    $root.Measure($size)
    $root.Arrange((New-Object Windows.Rect $size))
    $root.UpdateLayout()
    $bitmap = New-Object Windows.Media.Imaging.RenderTargetBitmap ([int]$window.Width), ([int]$window.Height),
        96, 96, ([Windows.Media.PixelFormats]::Pbgra32)
    $bitmap.Render($root)
    $encoder = New-Object Windows.Media.Imaging.PngBitmapEncoder
    $encoder.Frames.Add([Windows.Media.Imaging.BitmapFrame]::Create($bitmap))
    $stream = [IO.File]::Create($RenderPreview)
    try { $encoder.Save($stream) } finally { $stream.Close() }
    exit 0
}
$window.ShowDialog() | Out-Null
