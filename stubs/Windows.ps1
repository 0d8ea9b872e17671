# Stand-in for Windows under PowerShell 7 on Linux, loaded by stubs/powershell.exe before each script:
# the user folders (USERPROFILE, APPDATA, LOCALAPPDATA), the registry (HKLM:, HKCU:, HKCR: and
# Registry:: paths, Get-ItemProperty, reg.exe export/import/delete), the credential prompt, and
# New-Object -ComObject Outlook.Application (Outlook.ps1 beside this file).
# The registry is kept on the stand-in PC, the folder named by OMA_STANDIN_PC: one folder a key under
# registry/HKLM, registry/HKCU and registry/HKCR, its values in the key's .values.json. Key names are
# case-sensitive here, unlike Windows.
# Usage: Windows.ps1 <script> <arguments...>

if (-not $env:USERPROFILE) { $env:USERPROFILE = [Environment]::GetFolderPath('UserProfile', 'DoNotVerify') }
if (-not $env:APPDATA) { $env:APPDATA = [Environment]::GetFolderPath('ApplicationData', 'DoNotVerify') }
if (-not $env:LOCALAPPDATA) { $env:LOCALAPPDATA = [Environment]::GetFolderPath('LocalApplicationData', 'DoNotVerify') }
if (-not $env:OMA_STANDIN_PC) { $env:OMA_STANDIN_PC = Join-Path $env:LOCALAPPDATA 'OfficeMigrator-StandInPC' }

$RegRoot = Join-Path $env:OMA_STANDIN_PC 'registry'
$HiveNames = @{ HKLM = 'HKEY_LOCAL_MACHINE'; HKCU = 'HKEY_CURRENT_USER'; HKCR = 'HKEY_CLASSES_ROOT' }
foreach ($h in $HiveNames.Keys) {
    $null = New-Item -ItemType Directory -Force (Join-Path $RegRoot $h)
    $null = New-PSDrive -Name $h -PSProvider FileSystem -Root (Join-Path $RegRoot $h) -Scope Global
}

# 'HKCU\Software\x', 'HKCU:\Software\x' or 'Registry::HKEY_CURRENT_USER\Software\x' -> its folder.
function RegDir([string]$Key) {
    $hive, $rest = ($Key -replace '^Registry::' -replace '^(\w+):', '$1') -split '\\', 2
    foreach ($short in $HiveNames.Keys) { if ($HiveNames[$short] -eq $hive) { $hive = $short } }
    return Join-Path (Join-Path $RegRoot $hive) "$rest"
}

function RegKeyName([string]$Dir) {
    $hive, $rest = $Dir.Substring($RegRoot.Length + 1) -split '/', 2
    return (@($HiveNames[$hive]) + @($rest | Where-Object { $_ })) -join '\' -replace '/', '\'
}

function RegValues([string]$Dir) {
    $file = Join-Path $Dir '.values.json'
    if (Test-Path -LiteralPath $file) { return Get-Content -Raw -LiteralPath $file | ConvertFrom-Json -AsHashtable }
    return @{}
}

function IsRegistryPath([string]$Path) { return $Path -match '^(Registry::|HK(LM|CU|CR):)' }

function Get-ItemProperty {
    param([Parameter(Position = 0)][Alias('LiteralPath')][string]$Path, [Parameter(Position = 1)][string[]]$Name)
    if (-not (IsRegistryPath $Path)) { return Microsoft.PowerShell.Management\Get-ItemProperty @PSBoundParameters }
    $dir = RegDir $Path
    if (-not (Test-Path -LiteralPath $dir)) { Write-Error "Cannot find path '$Path' because it does not exist."; return }
    $values = RegValues $dir
    $shown = [ordered]@{}
    foreach ($n in $values.Keys) { if (-not $Name -or $Name -contains $n) { $shown[$n] = $values[$n] } }
    if ($Name -and $shown.Count -eq 0) { Write-Error "Property $Name does not exist at path $Path."; return }
    [pscustomobject]$shown
}

function RegLine([string]$Name, $Value) {
    $n = if ($Name -eq '(default)') { '@' } else { '"' + ($Name -replace '\\', '\\' -replace '"', '\"') + '"' }
    if ($Value -is [long] -or $Value -is [int]) { return '{0}=dword:{1:x8}' -f $n, [int]$Value }
    return '{0}="{1}"' -f $n, ("$Value" -replace '\\', '\\' -replace '"', '\"')
}

# reg.exe export KEY FILE [/y] | import FILE | delete KEY [/f]; sets LASTEXITCODE as reg.exe does.
function reg.exe {
    $global:LASTEXITCODE = 1
    $op = $args[0]
    if ($op -eq 'import') {
        $dir = $null
        foreach ($line in Get-Content -LiteralPath $args[1]) {
            if ($line -match '^\[(-?)(.+)\]$') {
                $dir = RegDir $Matches[2]
                if ($Matches[1]) { Remove-Item -LiteralPath $dir -Recurse -Force -ErrorAction SilentlyContinue; $dir = $null }
                else { $null = New-Item -ItemType Directory -Force $dir }
            }
            elseif ($dir -and $line -match '^(@|"((?:[^"\\]|\\.)*)")=(.*)$') {
                $name = if ($Matches[1] -eq '@') { '(default)' } else { $Matches[2] -replace '\\(.)', '$1' }
                $text = $Matches[3]
                $values = RegValues $dir
                if ($text -match '^dword:([0-9a-fA-F]{8})$') { $values[$name] = [Convert]::ToInt32($Matches[1], 16) }
                elseif ($text -match '^"(.*)"$') { $values[$name] = $Matches[1] -replace '\\(.)', '$1' }
                elseif ($text -eq '-') { $values.Remove($name) }
                else { Write-Output "ERROR: value type not served by the stand-in: $line"; return }
                $values | ConvertTo-Json | Set-Content -LiteralPath (Join-Path $dir '.values.json')
            }
        }
        Write-Output 'The operation completed successfully.'
        $global:LASTEXITCODE = 0; return
    }
    $dir = RegDir $args[1]
    if (-not (Test-Path -LiteralPath $dir)) { Write-Output 'ERROR: The system was unable to find the specified registry key or value.'; return }
    if ($op -eq 'export') {
        $lines = @('Windows Registry Editor Version 5.00', '')
        foreach ($d in @(Get-Item -LiteralPath $dir) + @(Get-ChildItem -LiteralPath $dir -Recurse -Directory)) {
            $lines += '[' + (RegKeyName $d.FullName) + ']'
            $values = RegValues $d.FullName
            foreach ($n in $values.Keys) { $lines += RegLine $n $values[$n] }
            $lines += ''
        }
        Set-Content -LiteralPath $args[2] -Value $lines -Encoding Unicode
    }
    elseif ($op -eq 'delete') { Remove-Item -LiteralPath $dir -Recurse -Force }
    else { Write-Output "ERROR: reg.exe $op is not served by the stand-in."; return }
    Write-Output 'The operation completed successfully.'
    $global:LASTEXITCODE = 0
}

# The credential prompt answers with OMA_STANDIN_PASSWORD; unset, it acts as a cancelled prompt.
function Get-Credential {
    param([string]$UserName = 'user', [string]$Message)
    if (-not $env:OMA_STANDIN_PASSWORD) { return $null }
    New-Object System.Management.Automation.PSCredential($UserName, (ConvertTo-SecureString $env:OMA_STANDIN_PASSWORD -AsPlainText -Force))
}

. (Join-Path $PSScriptRoot 'Outlook.ps1')

function New-Object {
    param([Parameter(Position = 0)][string]$TypeName, [Parameter(Position = 1)][object[]]$ArgumentList,
          [string]$ComObject, [hashtable]$Property)
    if (-not $ComObject) { Microsoft.PowerShell.Utility\New-Object @PSBoundParameters; return }
    # Outlook's COM class is there only where the stand-in PC registers it.
    if ($ComObject -ne 'Outlook.Application' -or -not (Test-Path 'HKCR:\Outlook.Application')) {
        throw "Retrieving the COM class factory for component $ComObject failed: Class not registered."
    }
    NewOutlookApplication
}

$PSStyle.OutputRendering = "PlainText"
$script = $args[0]
$rest = @($args | Select-Object -Skip 1)
& $script @rest
exit $LASTEXITCODE
