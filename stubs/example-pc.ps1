# Fills the stand-in PC (OMA_STANDIN_PC) and the user folders with a small example old PC, for trying
# the program here. Run it through the stand-in so that the stand-in registry is loaded:
#   stubs/powershell.exe -File stubs/example-pc.ps1 [-NewPc]
# Office 16.0 is installed, 15.0 left only registry keys, Outlook has an account store (.ost) and a
# .pst open, and one more .pst lies in Documents\Outlook Files unopened. With -NewPc: only Office
# 16.0, the 15.0 leftover and Outlook with no data files, a PC to restore onto.
param([switch]$NewPc)
$ErrorActionPreference = 'Stop'
$pc = $env:OMA_STANDIN_PC
$office = Join-Path $pc 'Program Files/Microsoft Office/root/Office16'
$docs = Join-Path $env:USERPROFILE 'Documents/Outlook Files'
$olData = Join-Path $env:LOCALAPPDATA 'Microsoft/Outlook'
$fonts = Join-Path $env:LOCALAPPDATA 'Microsoft/Windows/Fonts'
foreach ($d in $office, $docs, $olData, $fonts) { $null = New-Item -ItemType Directory -Force $d }
Set-Content (Join-Path $office 'outlook.exe') 'stand-in'

$reg = Join-Path $pc 'example.reg'
@"
Windows Registry Editor Version 5.00

[HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Office\16.0\Outlook\InstallRoot]
"Path"="$($office -replace '\\', '\\')"

[HKEY_CLASSES_ROOT\Outlook.Application\CurVer]
@="Outlook.Application.16"

[HKEY_CURRENT_USER\Software\Microsoft\Office\15.0\Common\General]
"FirstRun"=dword:00000000
"@ | Set-Content $reg
reg.exe import $reg
if ($NewPc) {
    @{ Stores = @(); Accounts = @() } | ConvertTo-Json | Set-Content (Join-Path $pc 'outlook.json')
    Write-Output "New PC filled: $pc"
    return
}

@"
Windows Registry Editor Version 5.00

[HKEY_CURRENT_USER\Software\Microsoft\Office\16.0\Common\General]
"ShownFirstRunOptin"=dword:00000001

[HKEY_CURRENT_USER\Software\Microsoft\Office\16.0\Outlook\Preferences]
"ShowReminders"=dword:00000001
"Signature"="Work"

[HKEY_CURRENT_USER\Software\Microsoft\Windows NT\CurrentVersion\Fonts]
"Example Sans (TrueType)"="$((Join-Path $fonts 'ExampleSans.ttf') -replace '\\', '\\')"
"@ | Set-Content $reg
reg.exe import $reg

function Items($what, $n) { @(1..$n | ForEach-Object { @{ Subject = "$what $_" } }) }
function Folder($name, $type, $items, $folders = @()) { @{ Name = $name; Type = $type; Items = $items; Folders = $folders } }
$ost = Join-Path $olData 'me@example.com.ost'
$pst = Join-Path $docs 'Personal.pst'
@{ DisplayName = 'me@example.com'; Folders = @(
    (Folder 'Inbox' 0 (Items 'Mail' 5)),
    (Folder 'Calendar' 1 (Items 'Meeting' 3) @((Folder 'Team' 1 (Items 'Stand-up' 2)))),
    (Folder 'Contacts' 2 (Items 'Colleague' 4))) } | ConvertTo-Json -Depth 10 | Set-Content $ost
@{ DisplayName = 'Personal Folders'; Folders = @(
    (Folder 'Calendar' 1 (Items 'Birthday' 2)),
    (Folder 'Contacts' 2 (Items 'Friend' 3)),
    (Folder 'Suppliers' 2 (Items 'Supplier' 2))) } | ConvertTo-Json -Depth 10 | Set-Content $pst
@{ DisplayName = 'Archive 2019'; Folders = @((Folder 'Inbox' 0 (Items 'Old mail' 9))) } | ConvertTo-Json -Depth 10 |
    Set-Content (Join-Path $docs 'Archive 2019.pst')
@{ Stores = @($ost, $pst); Accounts = @(@{ DisplayName = 'me@example.com'; DeliveryStore = $ost }) } |
    ConvertTo-Json -Depth 5 | Set-Content (Join-Path $pc 'outlook.json')

# The user's own settings that the save collects.
$files = @{
    'APPDATA/Microsoft/Signatures/Work.htm' = '<p>Best regards</p>'
    'APPDATA/Microsoft/Templates/Normal.dotm' = 'template'
    'APPDATA/Microsoft/UProof/CUSTOM.DIC' = "Outlook`nCalDav"
    'APPDATA/Microsoft/Outlook/VbaProject.OTM' = 'macros'
    'APPDATA/Microsoft/Excel/XLSTART/Personal.xlsb' = 'macros'
    'LOCALAPPDATA/Microsoft/Windows/Fonts/ExampleSans.ttf' = 'font'
    'LOCALAPPDATA/Microsoft/Office/olkexplorer.officeUI' = '<customUI/>'
    'LOCALAPPDATA/CalDavSynchronizer/options.xml' = '<ArrayOfOptions><Options></Options><Options></Options></ArrayOfOptions>'
    'LOCALAPPDATA/CalDavSynchronizer/log.txt' = 'log'
}
foreach ($f in $files.Keys) {
    $base, $rest = $f -split '/', 2
    $path = Join-Path ([Environment]::GetEnvironmentVariable($base)) $rest
    $null = New-Item -ItemType Directory -Force (Split-Path $path)
    Set-Content $path $files[$f]
}
Write-Output "Example PC filled: $pc"
