<#
.SYNOPSIS
    Puts a folder saved by Export-OfficeProfile.ps1 back onto this PC.
.DESCRIPTION
    Restores each item of manifest.json: settings files, the Office settings in the registry (renamed
    to -OfficeVersion when saved from another version), CalDav Synchronizer, and data files, which
    are attached to Outlook unless -NoMountPst. Everything it overwrites is first copied to a rollback
    folder. -CleanLegacyOfficeHives with -AssumeYes removes the registry keys of Office versions that
    are no longer installed, after a backup. -WhatIf says what would change and changes nothing.
    Exit codes: 0 clean, 2 finished with errors, 1 did not finish.
#>
param(
    [Parameter(Mandatory = $true)][string]$Source,
    [Parameter(Mandatory = $true)][string]$OfficeVersion,
    [switch]$WhatIf,
    [switch]$Force,
    [switch]$NoMountPst,
    [switch]$CleanLegacyOfficeHives,
    [switch]$AssumeYes
)

$ErrorActionPreference = 'Stop'
[Console]::OutputEncoding = [Text.Encoding]::UTF8
$script:Errors = 0

function Log([string]$Level, [string]$Message) {
    Write-Host ('[{0}] {1,-5} {2}' -f (Get-Date -Format 'HH:mm:ss'), $Level, $Message)
}

# Runs one part of the restore; a failure is logged and counted, and the restore goes on.
function Restore-Part([string]$Name, [scriptblock]$Action) {
    try { & $Action } catch { Log ERROR "${Name}: $($_.Exception.Message)"; $script:Errors++ }
}

# Copies a file into place, keeping the file it replaces in the rollback folder.
function Install-File([string]$From, [string]$To, [string]$BackupAs) {
    if (Test-Path -LiteralPath $To) {
        $keep = Join-Path $rollback "Files\$BackupAs"
        $null = New-Item -ItemType Directory -Force (Split-Path $keep)
        Copy-Item -LiteralPath $To -Destination $keep -Force
    }
    $null = New-Item -ItemType Directory -Force (Split-Path $To)
    Copy-Item -LiteralPath $From -Destination $To -Force
}

# 'HKCU\Software\x' -> 'HKCU:\Software\x', the form that PowerShell's own commands take.
function Get-Drive([string]$Key) { return $Key -replace '^(HK\w+)\\', '$1:\' }

# Saves a registry key into the rollback folder and returns the file, or $null where there is no key.
function Backup-Key([string]$Key) {
    if (-not (Test-Path (Get-Drive $Key))) { return $null }
    $file = Join-Path $rollback ('Registry\' + ($Key -replace '[\\:/ ]+', '-') + '.reg')
    $null = New-Item -ItemType Directory -Force (Split-Path $file)
    $null = reg.exe export $Key $file /y
    if ($LASTEXITCODE -ne 0) { throw "reg.exe could not back up $Key" }
    return $file
}

# The version probe's rule: installed where an InstallRoot Path holds outlook.exe.
function Test-Installed([string]$Version) {
    foreach ($sub in 'Outlook', 'Common') {
        foreach ($hive in 'HKLM:\SOFTWARE\Microsoft\Office', 'HKLM:\SOFTWARE\WOW6432Node\Microsoft\Office') {
            $p = (Get-ItemProperty -Path "$hive\$Version\$sub\InstallRoot" -Name Path -ErrorAction SilentlyContinue).Path
            if ($p -and (Test-Path -LiteralPath (Join-Path $p 'outlook.exe'))) { return $true }
        }
    }
    return $false
}

$manifestFile = Join-Path $Source 'manifest.json'
if (-not (Test-Path -LiteralPath $manifestFile)) {
    Log ERROR "There is no manifest.json in $Source, so it is not a saved folder."
    exit 1
}
$manifest = Get-Content -Raw -LiteralPath $manifestFile | ConvertFrom-Json
$items = @($manifest.Items)
$would = if ($WhatIf) { 'Would restore' } else { 'Restored' }
Log STEP "$(if ($WhatIf) { 'Rehearsing the restore of' } else { 'Restoring' }) Office $($manifest.OfficeVersion) settings saved on $($manifest.Computer) ($($manifest.Mode)) onto Office $OfficeVersion"

$officeProcesses = 'OUTLOOK', 'WINWORD', 'EXCEL', 'POWERPNT', 'ONENOTE', 'MSACCESS', 'MSPUB', 'VISIO', 'lync'
$running = @(Get-Process -Name $officeProcesses -ErrorAction SilentlyContinue)
if ($running.Count -gt 0) {
    $names = ($running | ForEach-Object { $_.ProcessName } | Sort-Object -Unique) -join ', '
    if ($WhatIf) {
        Log WARN "$names is running: a real restore needs it closed."
    } elseif (-not $Force) {
        Log ERROR "$names is running. Closing Office first is required for a real restore; nothing was changed."
        exit 1
    } else {
        Log STEP "Closing $names"
        foreach ($p in $running) { [void]$p.CloseMainWindow() }
        $running | Wait-Process -Timeout 20 -ErrorAction SilentlyContinue
        $running | Where-Object { -not $_.HasExited } | Stop-Process -Force -ErrorAction SilentlyContinue
        Log OK "Closed $names"
    }
}

$rollback = Join-Path $env:LOCALAPPDATA ('OfficeMigrationAssistant\Rollback\' + (Get-Date -Format 'yyyy-MM-dd_HH-mm-ss'))
if (-not $WhatIf) {
    try { $rollback = (New-Item -ItemType Directory -Force -Path $rollback).FullName }
    catch { Log ERROR "Cannot make the rollback folder ${rollback}: $($_.Exception.Message)"; exit 1 }
    Log INFO "Everything replaced is kept in $rollback"
}

$outlookFiles = Join-Path $env:USERPROFILE 'Documents\Outlook Files'
$restoredData = New-Object System.Collections.ArrayList
Log STEP 'Saved items'
foreach ($item in $items) {
    Restore-Part $item.Name {
        $saved = Join-Path $Source $item.Path
        switch ($item.Kind) {
            { $_ -in 'Settings', 'CalDav' } {
                $target = [Environment]::ExpandEnvironmentVariables($item.Target)
                $backupAs = $item.Target -replace '%', ''
                $files = @(if (Test-Path -LiteralPath $saved -PathType Leaf) { Get-Item -LiteralPath $saved } else { Get-ChildItem -LiteralPath $saved -Recurse -File })
                $root = (Get-Item -LiteralPath $saved).FullName
                $replaced = 0
                foreach ($f in $files) {
                    $relative = $f.FullName.Substring($root.Length).TrimStart('\', '/')
                    $to = if ($relative) { Join-Path $target $relative } else { $target }
                    if (Test-Path -LiteralPath $to) { $replaced++ }
                    if (-not $WhatIf) { Install-File $f.FullName $to $(if ($relative) { Join-Path $backupAs $relative } else { $backupAs }) }
                }
                Log OK "$would $($item.Name): $($files.Count) file(s) to $target, $replaced replaced"
                if ($item.Kind -eq 'CalDav') { Log TODO 'CalDav Synchronizer: re-enter the passwords of its profiles - they do not travel.' }
            }
            'Registry' {
                $text = Get-Content -Raw -LiteralPath $saved
                $key = $item.Key
                $note = ''
                if ($item.Version -and $item.Version -ne $OfficeVersion) {
                    $text = $text -replace ('\\Office\\' + [regex]::Escape($item.Version) + '(?=[\\\]])'), "\Office\$OfficeVersion"
                    $key = $key -replace ('\\Office\\' + [regex]::Escape($item.Version) + '$'), "\Office\$OfficeVersion"
                    $note = " (saved from $($item.Version))"
                }
                if ($item.FontFolder) {
                    $fonts = Join-Path $env:LOCALAPPDATA 'Microsoft\Windows\Fonts'
                    $text = $text -replace [regex]::Escape(($item.FontFolder -replace '\\', '\\')), ($fonts -replace '\\', '\\')
                }
                if ($WhatIf) { Log OK "Would import $($item.Name) into $key$note"; return }
                $backup = Backup-Key $key
                $prepared = Join-Path $rollback ('Import-' + (Split-Path $saved -Leaf))
                Set-Content -LiteralPath $prepared -Value $text -Encoding Unicode
                $null = reg.exe import $prepared
                if ($LASTEXITCODE -ne 0) { throw "reg.exe could not import $prepared" }
                Log OK "Imported $($item.Name) into $key$note$(if ($backup) { '; the key it replaced is in ' + (Split-Path $backup -Leaf) })"
            }
            'DataFile' {
                $to = Join-Path $outlookFiles (Split-Path $saved -Leaf)
                if (-not $WhatIf) { Install-File $saved $to "Outlook Files\$(Split-Path $saved -Leaf)" }
                Log OK "$would $($item.Name) to $to"
                [void]$restoredData.Add($to)
            }
            'Certificates' { Log SKIP "$($item.Name): not imported here, as they need their password - see the checklist." }
        }
    }
}

if ($restoredData.Count -gt 0 -and -not $NoMountPst) {
    Log STEP 'Attaching data files to Outlook'
    if ($WhatIf) {
        foreach ($pst in $restoredData) { Log INFO "Would attach $(Split-Path $pst -Leaf) to Outlook" }
    } else {
        # Each attach runs in its own PowerShell, so that an Outlook prompt cannot hang the restore.
        $attach = Join-Path $rollback 'Attach-DataFile.ps1'
        Set-Content -LiteralPath $attach -Value @'
param([string]$Path)
$ErrorActionPreference = 'Stop'
$ol = New-Object -ComObject Outlook.Application
$ns = $ol.GetNamespace('MAPI')
$ns.Logon($null, $null, $false, $false)
if (-not @($ns.Stores | Where-Object { $_.FilePath -eq $Path })) { $ns.AddStore($Path) }
'@
        foreach ($pst in $restoredData) {
            $name = Split-Path $pst -Leaf
            Restore-Part $name {
                $p = Start-Process powershell.exe -ArgumentList "-NoProfile -NonInteractive -ExecutionPolicy Bypass -File `"$attach`" `"$pst`"" -NoNewWindow -PassThru
                $null = $p.Handle
                $byHand = 'attach it by hand (File > Open > Outlook Data File).'
                if (-not $p.WaitForExit(120000)) {
                    try { $p.Kill() } catch { }
                    Log WARN "${name}: Outlook did not answer within two minutes - $byHand"
                    $script:Errors++
                } elseif ($p.ExitCode -ne 0) {
                    Log WARN "${name}: could not be attached - $byHand"
                    $script:Errors++
                } else {
                    Log OK "Attached $name to Outlook"
                }
            }
        }
    }
}

if ($CleanLegacyOfficeHives) {
    Log STEP 'Leftover Office versions'
    $hives = 'HKCU\Software\Microsoft\Office', 'HKLM\SOFTWARE\Microsoft\Office', 'HKLM\SOFTWARE\WOW6432Node\Microsoft\Office'
    $versions = @($hives | ForEach-Object { Get-ChildItem -Path (Get-Drive $_) -ErrorAction SilentlyContinue } |
        ForEach-Object { $_.PSChildName } | Where-Object { $_ -match '^\d+\.\d+$' } | Sort-Object -Unique)
    $leftovers = @($versions | Where-Object { $_ -ne $OfficeVersion -and -not (Test-Installed $_) })
    if ($leftovers.Count -eq 0) { Log OK 'No leftover Office versions in the registry' }
    foreach ($v in $leftovers) {
        foreach ($hive in $hives) {
            $key = "$hive\$v"
            if (-not (Test-Path (Get-Drive $key))) { continue }
            if ($WhatIf -or -not $AssumeYes) { Log INFO "Leftover of Office ${v}: $key (would be backed up, then removed)"; continue }
            Restore-Part $key {
                $backup = Backup-Key $key
                $null = reg.exe delete $key /f
                if ($LASTEXITCODE -ne 0) { throw "reg.exe could not remove $key" }
                Log OK "Removed $key. To put it back: reg.exe import `"$backup`""
            }
        }
    }
}

if ($WhatIf) {
    Log INFO 'Rehearsal only: nothing was changed.'
} else {
    Restore-Part 'Checklist' {
        $kinds = @($items | ForEach-Object { $_.Kind })
        $lines = @(
            'Office Migrator - what is left to do by hand',
            "Restored on $([Environment]::MachineName) $(Get-Date -Format 'yyyy-MM-dd HH:mm') from $($manifest.Computer) (saved $($manifest.Created), Office $($manifest.OfficeVersion) onto $OfficeVersion).",
            "Everything that was replaced is in $rollback.", '')
        if ($kinds -contains 'Certificates') { $lines += '[ ] Certificates: open Certificates.pfx in this folder and import it with the password chosen when saving.' }
        if ($kinds -contains 'CalDav') { $lines += '[ ] CalDav Synchronizer: re-enter the password of each sync profile.' }
        if (@($items | Where-Object { $_.Name -eq 'Outlook signatures' }).Count) { $lines += '[ ] Outlook: check the signatures (File > Options > Mail > Signatures) and choose the default ones.' }
        foreach ($pst in $restoredData) {
            $lines += if ($NoMountPst) { "[ ] Outlook: attach $pst (File > Open > Outlook Data File)." } else { "[ ] Outlook: check that $(Split-Path $pst -Leaf) is attached and holds your calendars, contacts and mail." }
        }
        $lines += '[ ] Start Word, Excel and Outlook once and check that templates, macros and the ribbon look right.'
        Set-Content -LiteralPath (Join-Path $Source 'POST-IMPORT-CHECKLIST.txt') -Value $lines -Encoding UTF8
        Log OK 'Wrote POST-IMPORT-CHECKLIST.txt in the saved folder'
    }
}

if ($script:Errors -gt 0) {
    Log WARN "Finished with $($script:Errors) problem(s)."
    exit 2
}
Log OK $(if ($WhatIf) { 'Rehearsal finished.' } else { 'Restore finished.' })
exit 0
