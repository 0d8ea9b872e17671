<#
.SYNOPSIS
    Saves this user's Office setup into one folder, and a zip of it, for Import-OfficeProfile.ps1.
.DESCRIPTION
    Settings in every mode: signatures, templates, dictionaries, macros, user fonts, ribbon files,
    CalDav Synchronizer and the Office settings in the registry. Outlook data by mode: -PimOnly
    collects every calendar and contacts folder into one new data file, -SkipPst takes none, and
    neither copies every .pst. manifest.json lists what was saved.
    Exit codes: 0 clean, 2 finished with errors, 1 could not start.
#>
param(
    [Parameter(Mandatory = $true)][string]$Destination,
    [Parameter(Mandatory = $true)][string]$OfficeVersion,
    [switch]$Force,
    [switch]$ExportPersonalCertificates,
    [switch]$PimOnly,
    [switch]$SkipPst
)

$ErrorActionPreference = 'Stop'
[Console]::OutputEncoding = [Text.Encoding]::UTF8
$script:Errors = 0
$script:Items = New-Object System.Collections.ArrayList

function Log([string]$Level, [string]$Message) {
    Write-Host ('[{0}] {1,-5} {2}' -f (Get-Date -Format 'HH:mm:ss'), $Level, $Message)
}

# Runs one part of the save; a failure is logged and counted, and the save goes on.
function Save-Part([string]$Name, [scriptblock]$Action) {
    try { & $Action } catch { Log ERROR "${Name}: $($_.Exception.Message)"; $script:Errors++ }
}

function Add-Item([string]$Kind, [string]$Name, [string]$Path, [hashtable]$More = @{}) {
    $item = [ordered]@{ Kind = $Kind; Name = $Name; Path = $Path }
    foreach ($k in $More.Keys) { $item[$k] = $More[$k] }
    [void]$script:Items.Add($item)
}

# Copies a file, or a folder's files matching Filter, and returns how many were copied. Files whose
# path inside the folder matches Skip are left out.
function Copy-Tree([string]$From, [string]$To, [string]$Filter = '*', [string]$Skip = '^$') {
    if (Test-Path -LiteralPath $From -PathType Leaf) {
        $null = New-Item -ItemType Directory -Force (Split-Path $To)
        Copy-Item -LiteralPath $From -Destination $To -Force
        return 1
    }
    $root = (Get-Item -LiteralPath $From).FullName
    $count = 0
    foreach ($f in Get-ChildItem -LiteralPath $From -Recurse -File -Filter $Filter) {
        $relative = $f.FullName.Substring($root.Length).TrimStart('\', '/')
        if ($relative -match $Skip) { continue }
        $target = Join-Path $To $relative
        $null = New-Item -ItemType Directory -Force (Split-Path $target)
        Copy-Item -LiteralPath $f.FullName -Destination $target -Force
        $count++
    }
    return $count
}

# Settings saved as files: where they are, under which user folder, and which files.
$settings = @(
    @{ Name = 'Outlook signatures'; Base = 'APPDATA'; Path = 'Microsoft\Signatures' },
    @{ Name = 'Templates (Normal.dotm and the rest)'; Base = 'APPDATA'; Path = 'Microsoft\Templates' },
    @{ Name = 'Custom dictionaries'; Base = 'APPDATA'; Path = 'Microsoft\UProof' },
    @{ Name = 'Outlook macros (VbaProject.OTM)'; Base = 'APPDATA'; Path = 'Microsoft\Outlook\VbaProject.OTM' },
    @{ Name = 'Excel macros (XLSTART)'; Base = 'APPDATA'; Path = 'Microsoft\Excel\XLSTART' },
    @{ Name = 'User fonts'; Base = 'LOCALAPPDATA'; Path = 'Microsoft\Windows\Fonts' },
    @{ Name = 'Ribbon and quick-access customisations'; Base = 'LOCALAPPDATA'; Path = 'Microsoft\Office'; Filter = '*.officeUI' }
)
$officeProcesses = 'OUTLOOK', 'WINWORD', 'EXCEL', 'POWERPNT', 'ONENOTE', 'MSACCESS', 'MSPUB', 'VISIO', 'lync'

$mode = if ($PimOnly) { 'PimOnly' } elseif ($SkipPst) { 'SettingsOnly' } else { 'Everything' }
Log STEP "Saving the Office $OfficeVersion setup of $([Environment]::UserName) on $([Environment]::MachineName) ($mode)"

try {
    $Destination = (New-Item -ItemType Directory -Force -Path $Destination).FullName.TrimEnd('\', '/')
} catch {
    Log ERROR "Cannot make the folder ${Destination}: $($_.Exception.Message)"
    exit 1
}
Log INFO "Saving into $Destination"

# Asked first, so that the user is not kept waiting for the prompt at the end.
$certPassword = $null
if ($ExportPersonalCertificates) {
    $cred = Get-Credential -UserName 'certificates' -Message 'Choose a password for the exported certificates. You need it again on the new PC.'
    if ($cred) { $certPassword = $cred.GetNetworkCredential().Password }
}

$running = @(Get-Process -Name $officeProcesses -ErrorAction SilentlyContinue)
if ($running.Count -gt 0) {
    $names = ($running | ForEach-Object { $_.ProcessName } | Sort-Object -Unique) -join ', '
    if ($Force) {
        Log STEP "Closing $names"
        foreach ($p in $running) { [void]$p.CloseMainWindow() }
        $running | Wait-Process -Timeout 20 -ErrorAction SilentlyContinue
        $running | Where-Object { -not $_.HasExited } | Stop-Process -Force -ErrorAction SilentlyContinue
        Log OK "Closed $names"
    } else {
        Log WARN "$names is running: files in use may not copy cleanly."
    }
}

Log STEP 'Settings'
foreach ($s in $settings) {
    Save-Part $s.Name {
        $from = Join-Path ([Environment]::GetEnvironmentVariable($s.Base)) $s.Path
        if (-not (Test-Path -LiteralPath $from)) { Log SKIP "$($s.Name): none on this PC"; return }
        $saved = Join-Path 'Settings' (Join-Path $s.Base $s.Path)
        $filter = if ($s.Filter) { $s.Filter } else { '*' }
        $count = Copy-Tree $from (Join-Path $Destination $saved) $filter
        if ($count -eq 0) { Log SKIP "$($s.Name): none on this PC"; return }
        Add-Item 'Settings' $s.Name $saved @{ Target = "%$($s.Base)%\$($s.Path)" }
        Log OK "$($s.Name): $count file(s)"
    }
}

Save-Part 'CalDav Synchronizer configuration' {
    $base = 'LOCALAPPDATA'
    if (-not (Test-Path -LiteralPath (Join-Path $env:LOCALAPPDATA 'CalDavSynchronizer'))) { $base = 'APPDATA' }
    $from = Join-Path ([Environment]::GetEnvironmentVariable($base)) 'CalDavSynchronizer'
    if (-not (Test-Path -LiteralPath $from)) { Log SKIP 'CalDav Synchronizer configuration: none on this PC'; return }
    $count = Copy-Tree $from (Join-Path $Destination 'Settings\CalDavSynchronizer') '*' '(^|[\\/])(log\.txt$|reports[\\/])'
    Add-Item 'CalDav' 'CalDav Synchronizer configuration' 'Settings\CalDavSynchronizer' @{ Target = "%$base%\CalDavSynchronizer" }
    Log OK "CalDav Synchronizer configuration: $count file(s) (log and reports left out)"
}

Save-Part 'Office settings in the registry' {
    $key = "HKCU\Software\Microsoft\Office\$OfficeVersion"
    if (-not (Test-Path "HKCU:\Software\Microsoft\Office\$OfficeVersion")) { Log SKIP "Office settings: no $key"; return }
    $null = New-Item -ItemType Directory -Force (Join-Path $Destination 'Registry')
    $null = reg.exe export $key (Join-Path $Destination "Registry\Office-$OfficeVersion.reg") /y
    if ($LASTEXITCODE -ne 0) { throw "reg.exe could not export $key" }
    Add-Item 'Registry' 'Office settings' "Registry\Office-$OfficeVersion.reg" @{ Key = $key; Version = $OfficeVersion }
    Log OK "Office settings: $key"
}

Save-Part 'User fonts registration' {
    $key = 'HKCU\Software\Microsoft\Windows NT\CurrentVersion\Fonts'
    $fonts = Join-Path $env:LOCALAPPDATA 'Microsoft\Windows\Fonts'
    if (-not (Test-Path -LiteralPath $fonts) -or -not (Test-Path 'HKCU:\Software\Microsoft\Windows NT\CurrentVersion\Fonts')) { Log SKIP 'User fonts registration: none'; return }
    $null = New-Item -ItemType Directory -Force (Join-Path $Destination 'Registry')
    $null = reg.exe export $key (Join-Path $Destination 'Registry\UserFonts.reg') /y
    if ($LASTEXITCODE -ne 0) { throw "reg.exe could not export $key" }
    Add-Item 'Registry' 'User fonts registration' 'Registry\UserFonts.reg' @{ Key = $key; FontFolder = $fonts }
    Log OK 'User fonts registration saved with the fonts'
}

Log STEP 'Outlook data'
if ($SkipPst) {
    Log SKIP 'Outlook data files: not taken (settings only)'
} else {
    Save-Part 'Outlook data' {
        $outlookWasRunning = @(Get-Process -Name OUTLOOK -ErrorAction SilentlyContinue).Count -gt 0
        $ol = New-Object -ComObject Outlook.Application
        $ns = $ol.GetNamespace('MAPI')
        $ns.Logon($null, $null, $false, $false)
        $null = New-Item -ItemType Directory -Force (Join-Path $Destination 'Outlook')
        $paths = New-Object System.Collections.ArrayList
        try {
            if ($PimOnly) {
                # Every calendar and contacts folder, as the program's folder search finds them: the
                # first one on each branch, with what is nested under it. Each store's go under a
                # folder named after it in the new data file.
                function Find-Pim($folder, $depth) {
                    if ($depth -gt 8) { return }
                    if ($folder.DefaultItemType -eq 1 -or $folder.DefaultItemType -eq 2) { [void]$found.Add($folder); return }
                    foreach ($sub in $folder.Folders) { Find-Pim $sub ($depth + 1) }
                }
                $pim = Join-Path $Destination 'Outlook\Calendars-and-contacts.pst'
                if (Test-Path -LiteralPath $pim) { Remove-Item -LiteralPath $pim -Force }
                $root = $null
                $total = 0
                foreach ($store in @($ns.Stores)) {
                    $found = New-Object System.Collections.ArrayList
                    Find-Pim $store.GetRootFolder() 0
                    if ($found.Count -eq 0) { continue }
                    if (-not $root) {
                        $ns.AddStoreEx($pim, 3)
                        $root = @($ns.Stores | Where-Object { $_.FilePath -eq $pim })[0].GetRootFolder()
                    }
                    $into = $root.Folders.Add($store.DisplayName)
                    foreach ($f in $found) {
                        [void]$f.CopyTo($into)
                        Log OK "$($f.FolderPath): $($f.Items.Count) item(s)"
                        $total++
                    }
                }
                if (-not $root) { Log SKIP 'Calendars and contacts: Outlook has none'; return }
                $ns.RemoveStore($root)
                Add-Item 'DataFile' 'Calendars and contacts' 'Outlook\Calendars-and-contacts.pst'
                Log OK "Calendars and contacts: $total folder(s) collected into Calendars-and-contacts.pst; mail stays behind"
            } else {
                foreach ($store in $ns.Stores) { if ($store.FilePath) { [void]$paths.Add($store.FilePath) } }
            }
        } finally {
            # Outlook is closed again if this started it, so that its data files copy cleanly.
            if (-not $outlookWasRunning) { try { $ol.Quit() } catch { } }
            try { [void][Runtime.InteropServices.Marshal]::ReleaseComObject($ol) } catch { }
        }
        if ($PimOnly) { return }
        foreach ($dir in (Join-Path $env:USERPROFILE 'Documents\Outlook Files'), (Join-Path $env:LOCALAPPDATA 'Microsoft\Outlook')) {
            if (Test-Path -LiteralPath $dir) { foreach ($f in Get-ChildItem -LiteralPath $dir -Filter *.pst -File) { [void]$paths.Add($f.FullName) } }
        }
        $used = @{}
        foreach ($path in ($paths | Sort-Object -Unique)) {
            $name = Split-Path $path -Leaf
            if ($name -like '*.ost') { Log SKIP "${name}: an account's offline copy - mail on the server downloads again"; continue }
            Save-Part $name {
                $saved = "Outlook\$name"
                for ($i = 2; $used.ContainsKey($saved); $i++) { $saved = "Outlook\$([IO.Path]::GetFileNameWithoutExtension($name)) ($i).pst" }
                $used[$saved] = $true
                Copy-Item -LiteralPath $path -Destination (Join-Path $Destination $saved) -Force
                Add-Item 'DataFile' $name $saved
                Log OK ('{0}: {1:N1} MB' -f $name, ((Get-Item -LiteralPath $path).Length / 1MB))
            }
        }
    }
}

if ($ExportPersonalCertificates) {
    Log STEP 'Certificates'
    if (-not $certPassword) {
        Log WARN 'No password was given, so the certificates were skipped.'
        $script:Errors++
    } else {
        Save-Part 'Certificates' {
            $store = New-Object System.Security.Cryptography.X509Certificates.X509Store('My', 'CurrentUser')
            $store.Open('ReadOnly')
            $certs = New-Object System.Security.Cryptography.X509Certificates.X509Certificate2Collection
            foreach ($c in $store.Certificates) { if ($c.HasPrivateKey) { [void]$certs.Add($c) } }
            $store.Close()
            if ($certs.Count -eq 0) { Log SKIP 'Certificates: none with a private key'; return }
            [IO.File]::WriteAllBytes((Join-Path $Destination 'Certificates.pfx'), $certs.Export('Pfx', $certPassword))
            Add-Item 'Certificates' 'Personal certificates' 'Certificates.pfx'
            Log OK "Certificates: $($certs.Count) with their private keys, in Certificates.pfx"
        }
    }
}

Log STEP 'Manifest and zip'
Save-Part 'Manifest' {
    [ordered]@{
        Created = (Get-Date).ToString('s'); Computer = [Environment]::MachineName; User = [Environment]::UserName
        OfficeVersion = $OfficeVersion; Mode = $mode; Items = $script:Items
    } | ConvertTo-Json -Depth 5 | Set-Content -LiteralPath (Join-Path $Destination 'manifest.json') -Encoding UTF8
    Log OK "manifest.json: $($script:Items.Count) item(s)"
}
Save-Part 'Zip' {
    $zip = "$Destination.zip"
    if (Test-Path -LiteralPath $zip) { Remove-Item -LiteralPath $zip -Force }
    Add-Type -AssemblyName System.IO.Compression.FileSystem
    [IO.Compression.ZipFile]::CreateFromDirectory($Destination, $zip, [IO.Compression.CompressionLevel]::Optimal, $true)
    Log OK "Zipped to $zip"
}

if ($script:Errors -gt 0) {
    Log WARN "Saved to $Destination with $($script:Errors) problem(s)."
    exit 2
}
Log OK "Saved to $Destination"
exit 0
