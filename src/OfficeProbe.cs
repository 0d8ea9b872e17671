/*
 * Reports which Office versions are installed and which Outlook data files and calendar or
 * contacts folders exist. It runs three embedded PowerShell probes through ScriptRunner.RunSnippet
 * and turns their output into plain objects. Each probe prints one pipe-separated record per line,
 * starting with a tag (VER, PST or PIM). The matching Get method keeps only lines that have that
 * tag and enough fields, and ignores any other output. Each Get method starts its own PowerShell
 * process and waits for it to exit or time out, so the methods can be called in any order.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace OfficeMigrationAssistant {
// Read-only probes the hub needs before offering a step: which Office is
// installed, and what data files / calendar and contacts folders the Outlook
// client can actually see. Non-elevated and writes nothing, so these are
// safe to run the moment a screen opens.
public class OfficeVersion {
    public string Version;        // e.g. "16.0"
    public string Friendly;       // "Office 2016/2019/2021/365"
    public string InstallPath;    // Outlook install folder, or ""
    /// <summary>
    /// Set by the probe on at most one version: the only installed one if there is just one,
    /// otherwise the one matching the Outlook.Application CurVer number, otherwise the highest
    /// installed.
    /// </summary>
    public bool Recommended;
    /// <summary>
    /// The version probe writes an empty install path when no outlook.exe is found under any
    /// InstallRoot key. Such a version is still listed but reports false here.
    /// </summary>
    public bool Installed { get { return !string.IsNullOrEmpty(InstallPath); } }

    public override string ToString() {
        return string.Format("{0}  {1}  {2}", Version, Friendly,
            Installed ? "installed" : "not installed - leftover registry keys only");
    }
}

public class DataFile {
    public string Path;
    public long SizeBytes;
    /// <summary>
    /// A negative count means unknown: ContentsKnown checks for it, and ParseInt also returns -1
    /// when the field does not parse.
    /// </summary>
    public int CalendarItems = -1;   // -1: could not read (not open in Outlook)
    public int ContactItems = -1;
    /// <summary>
    /// True when Outlook reports the file as an account's delivery store or its extension is .ost.
    /// Files found only on disk are always false.
    /// </summary>
    public bool IsAccountStore;

    public string Name { get { return System.IO.Path.GetFileName(Path); } }
    public bool ContentsKnown { get { return CalendarItems >= 0 || ContactItems >= 0; } }
    /// <summary>
    /// Divides by 1073741824, so a 2147483648-byte file reports 2.0.
    /// </summary>
    public double SizeGb { get { return SizeBytes / (double)(1024L * 1024 * 1024); } }
}

public class PimFolder {
    public string Kind;           // "CALENDAR" or "CONTACTS"
    public int Items;
    public string FolderPath;     // e.g. \\Calendar or \\Test room mailbox\Contacts
    public string StoreName;

    public override string ToString() {
        return string.Format("{0,-9} {1,6} items   {2}", Kind, Items, FolderPath);
    }
}

public static class Probe {
    /// <summary>
    /// Gathers every major.minor key name under three Office registry roots and sorts them as
    /// versions, so 9.0 comes before 16.0. It then prints one VER line for each version. With
    /// several installed versions, a CurVer value ending in .16 picks 16.0, and the highest
    /// installed version is the fallback.
    /// </summary>
    const string VersionSnippet = @"
$ErrorActionPreference = 'SilentlyContinue'
function Friendly($v) {
  switch ($v) {
    '8.0' {'Office 97'} '9.0' {'Office 2000'} '10.0' {'Office XP'} '11.0' {'Office 2003'}
    '12.0' {'Office 2007'} '14.0' {'Office 2010'} '15.0' {'Office 2013'}
    '16.0' {'Office 2016/2019/2021/365'} default {""Office $v""}
  }
}
function InstallPath($v) {
  foreach ($r in ""HKLM:\SOFTWARE\Microsoft\Office\$v\Outlook\InstallRoot"",
                 ""HKLM:\SOFTWARE\WOW6432Node\Microsoft\Office\$v\Outlook\InstallRoot"",
                 ""HKLM:\SOFTWARE\Microsoft\Office\$v\Common\InstallRoot"",
                 ""HKLM:\SOFTWARE\WOW6432Node\Microsoft\Office\$v\Common\InstallRoot"") {
    $p = (Get-ItemProperty -Path $r -Name Path).Path
    if ($p -and (Test-Path -LiteralPath (Join-Path $p 'outlook.exe'))) { return $p }
  }
  return ''
}
$versions = New-Object System.Collections.ArrayList
foreach ($hive in 'HKLM:\SOFTWARE\Microsoft\Office','HKLM:\SOFTWARE\WOW6432Node\Microsoft\Office','HKCU:\Software\Microsoft\Office') {
  if (-not (Test-Path $hive)) { continue }
  foreach ($k in Get-ChildItem $hive) {
    if ($k.PSChildName -match '^\d+\.\d+$' -and -not $versions.Contains($k.PSChildName)) { [void]$versions.Add($k.PSChildName) }
  }
}
$sorted = @($versions | Sort-Object { [version]$_ })
$installed = @($sorted | Where-Object { (InstallPath $_) -ne '' })
$recommended = ''
if ($installed.Count -eq 1) { $recommended = $installed[0] }
elseif ($installed.Count -gt 1) {
  $cur = (Get-ItemProperty 'Registry::HKEY_CLASSES_ROOT\Outlook.Application\CurVer').'(default)'
  if ($cur -match '\.(\d+)$') { $recommended = @($installed | Where-Object { $_ -like ""$($Matches[1]).*"" })[0] }
  if (-not $recommended) { $recommended = @($installed | Sort-Object { [version]$_ } -Descending)[0] }
}
foreach ($v in $sorted) {
  $isRec = if ($v -eq $recommended) { '1' } else { '0' }
  ""VER|$v|$(Friendly $v)|$(InstallPath $v)|$isRec""
}
";

    // Lists every store Outlook has open, plus .pst files on disk that are not.
    const string StoreSnippet = @"
$ErrorActionPreference = 'SilentlyContinue'
$ol = New-Object -ComObject Outlook.Application
$ns = $ol.GetNamespace('MAPI'); $ns.Logon($null,$null,$false,$false)
$acct = @{}
foreach ($a in $ns.Accounts) { $p = $a.DeliveryStore.FilePath; if ($p) { $acct[$p] = $a.DisplayName } }
$seen = @{}
foreach ($s in $ns.Stores) {
  $p = $s.FilePath
  if (-not $p) { continue }
  $seen[$p] = $true
  $cal = -1; $con = -1
  try { $cal = $s.GetDefaultFolder(9).Items.Count } catch {}
  try { $con = $s.GetDefaultFolder(10).Items.Count } catch {}
  $size = 0; if (Test-Path -LiteralPath $p) { $size = (Get-Item -LiteralPath $p).Length }
  $isAcct = if ($acct.ContainsKey($p) -or ([IO.Path]::GetExtension($p) -eq '.ost')) { '1' } else { '0' }
  ""PST|$p|$size|$cal|$con|$isAcct""
}
# Data files that exist but are not open in Outlook - contents unreadable, so -1/-1.
foreach ($dir in (Join-Path $env:USERPROFILE 'Documents\Outlook Files'), (Join-Path $env:LOCALAPPDATA 'Microsoft\Outlook')) {
  if (-not (Test-Path $dir)) { continue }
  foreach ($f in (Get-ChildItem -LiteralPath $dir -Filter *.pst -File)) {
    if ($seen.ContainsKey($f.FullName)) { continue }
    ""PST|$($f.FullName)|$($f.Length)|-1|-1|0""
  }
}
[void][Runtime.InteropServices.Marshal]::ReleaseComObject($ol)
";

    /// <summary>
    /// Walks each store's folder tree to depth 8 and prints a PIM line for a folder whose default
    /// item type is 1 or 2 (2 as CONTACTS, 1 as CALENDAR). It does not descend below such a folder,
    /// and an unreadable item count is printed as 0.
    /// </summary>
    const string PimSnippet = @"
$ErrorActionPreference = 'SilentlyContinue'
$ol = New-Object -ComObject Outlook.Application
$ns = $ol.GetNamespace('MAPI'); $ns.Logon($null,$null,$false,$false)
function Walk($f, $d, $store) {
  if ($d -gt 8) { return }
  $t = $null; try { $t = [int]$f.DefaultItemType } catch {}
  if ($t -eq 1 -or $t -eq 2) {
    $c = 0; try { $c = $f.Items.Count } catch {}
    $kind = if ($t -eq 2) { 'CONTACTS' } else { 'CALENDAR' }
    ""PIM|$kind|$c|$($f.FolderPath)|$store""
    return
  }
  try { foreach ($s in $f.Folders) { Walk $s ($d+1) $store } } catch {}
}
foreach ($s in $ns.Stores) { try { Walk $s.GetRootFolder() 0 $s.DisplayName } catch {} }
[void][Runtime.InteropServices.Marshal]::ReleaseComObject($ol)
";

    public static List<OfficeVersion> GetOfficeVersions() {
        List<OfficeVersion> list = new List<OfficeVersion>();
        // Sixty-second limit; if the probe is killed, lines it already wrote are still parsed.
        foreach (string line in Lines(ScriptRunner.RunSnippet(VersionSnippet, 60))) {
            string[] f = line.Split('|');
            if (f.Length >= 5 && f[0] == "VER")
                list.Add(new OfficeVersion { Version = f[1], Friendly = f[2], InstallPath = f[3], Recommended = f[4] == "1" });
        }
        return list;
    }

    public static List<DataFile> GetDataFiles() {
        List<DataFile> list = new List<DataFile>();
        // The store probe opens Outlook through COM and reads every store, with a 180-second
        // limit.
        foreach (string line in Lines(ScriptRunner.RunSnippet(StoreSnippet, 180))) {
            string[] f = line.Split('|');
            // Fields are path, size, calendar count, contact count and account flag. A size that
            // does not parse becomes 0, and a count that does not parse becomes -1.
            if (f.Length >= 6 && f[0] == "PST")
                list.Add(new DataFile {
                    Path = f[1], SizeBytes = ParseLong(f[2]),
                    CalendarItems = ParseInt(f[3]), ContactItems = ParseInt(f[4]),
                    IsAccountStore = f[5] == "1"
                });
        }
        return list;
    }

    public static List<PimFolder> GetPimFolders() {
        List<PimFolder> list = new List<PimFolder>();
        // The folder walk covers every store's tree and gets 300 seconds.
        foreach (string line in Lines(ScriptRunner.RunSnippet(PimSnippet, 300))) {
            string[] f = line.Split('|');
            if (f.Length >= 5 && f[0] == "PIM")
                list.Add(new PimFolder { Kind = f[1], Items = ParseInt(f[2]), FolderPath = f[3], StoreName = f[4] });
        }
        return list;
    }

    /// <summary>
    /// Trimming \r as well as spaces handles both CRLF and LF output. Blank lines are skipped, and
    /// null or empty output yields nothing.
    /// </summary>
    static IEnumerable<string> Lines(string output) {
        if (string.IsNullOrEmpty(output)) yield break;
        foreach (string raw in output.Split('\n')) {
            string line = raw.Trim('\r', ' ');
            if (line.Length > 0) yield return line;
        }
    }

    static long ParseLong(string s) {
        long v;
        return long.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out v) ? v : 0;
    }

    /// <summary>
    /// Returns -1 rather than 0 so that a count that does not parse reads as unknown, not as empty.
    /// </summary>
    static int ParseInt(string s) {
        int v;
        return int.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out v) ? v : -1;
    }
}

}
