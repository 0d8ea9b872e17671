# Stand-in for Outlook's object model (New-Object -ComObject Outlook.Application) under PowerShell 7
# on Linux, loaded by Windows.ps1. It serves only the members that the probes and the two scripts call.
# A data file (.pst or .ost) is a JSON file of the stand-in's own:
#   {"DisplayName": "...", "Folders": [{"Name": "...", "Type": 0 mail | 1 calendar | 2 contacts,
#                                       "Items": [{...}], "Folders": [...]}]}
# The Outlook profile is outlook.json on the stand-in PC (OMA_STANDIN_PC): the data files that are
# open, and the accounts with their delivery store:
#   {"Stores": ["/path/a.ost"], "Accounts": [{"DisplayName": "...", "DeliveryStore": "/path/a.ost"}]}

function NotNull($List) { @($List | Where-Object { $null -ne $_ }) }

class OlApplication {
    [object] GetNamespace([string]$Type) { return [OlNamespace]::new() }
    [void] Quit() { }
}

class OlNamespace {
    [string]$ProfileFile = (Join-Path $env:OMA_STANDIN_PC 'outlook.json')
    [System.Collections.Generic.List[object]]$Stores = [System.Collections.Generic.List[object]]::new()
    [object[]]$Accounts

    OlNamespace() {
        $data = $this.Profile()
        foreach ($p in (NotNull $data.Stores)) { if (Test-Path -LiteralPath $p) { $this.Stores.Add([OlStore]::new($p)) } }
        $this.Accounts = @(NotNull $data.Accounts | ForEach-Object {
            [pscustomobject]@{ DisplayName = $_.DisplayName; DeliveryStore = [pscustomobject]@{ FilePath = $_.DeliveryStore } } })
    }

    hidden [hashtable] Profile() {
        if (Test-Path -LiteralPath $this.ProfileFile) { return Get-Content -Raw -LiteralPath $this.ProfileFile | ConvertFrom-Json -AsHashtable }
        return @{ Stores = @(); Accounts = @() }
    }

    hidden [void] SaveStores() {
        $data = $this.Profile()
        $data.Stores = @($this.Stores | ForEach-Object { $_.FilePath })
        $data | ConvertTo-Json -Depth 5 | Set-Content -LiteralPath $this.ProfileFile
    }

    [void] Logon($ProfileName, $Password, $ShowDialog, $NewSession) { }

    # Opens a data file in the profile, making a new empty one where there is none.
    [void] AddStore([string]$Path) {
        $Path = $Path -replace '\\', '/'
        if (-not (Test-Path -LiteralPath $Path)) {
            @{ DisplayName = [IO.Path]::GetFileNameWithoutExtension($Path); Folders = @() } | ConvertTo-Json | Set-Content -LiteralPath $Path
        }
        if (@($this.Stores | Where-Object { $_.FilePath -eq $Path }).Count -eq 0) { $this.Stores.Add([OlStore]::new($Path)); $this.SaveStores() }
    }

    [void] AddStoreEx([string]$Path, [int]$Type) { $this.AddStore($Path) }

    # Closes the store whose root folder is given.
    [void] RemoveStore($Folder) {
        foreach ($s in @($this.Stores)) { if ($s.FilePath -eq $Folder.Store.FilePath) { [void]$this.Stores.Remove($s) } }
        $this.SaveStores()
    }
}

class OlStore {
    [string]$FilePath
    [string]$DisplayName
    hidden [hashtable]$Data

    OlStore([string]$Path) {
        $this.FilePath = $Path
        $this.Data = Get-Content -Raw -LiteralPath $Path | ConvertFrom-Json -AsHashtable
        $this.DisplayName = $this.Data.DisplayName
    }

    [void] Save() { $this.Data | ConvertTo-Json -Depth 64 | Set-Content -LiteralPath $this.FilePath }

    [object] GetRootFolder() { return [OlFolder]::new($this, $this.Data, '\\' + $this.DisplayName) }

    # 9 asks for the calendar and 10 for the contacts: the first such folder under the root.
    [object] GetDefaultFolder([int]$Kind) {
        $type = @{ 9 = 1; 10 = 2 }[$Kind]
        foreach ($f in $this.GetRootFolder().Folders) { if ($f.DefaultItemType -eq $type) { return $f } }
        throw "The store $($this.DisplayName) has no default folder $Kind."
    }
}

class OlFolder {
    [string]$Name
    [string]$FolderPath
    [int]$DefaultItemType
    [object[]]$Items
    [object]$Folders
    [object]$Store
    hidden [hashtable]$Node

    OlFolder($Store, [hashtable]$Node, [string]$FolderPath) {
        $this.Store = $Store
        $this.Node = $Node
        $this.FolderPath = $FolderPath
        $this.Name = if ($Node.Name) { $Node.Name } else { $Store.DisplayName }
        $this.DefaultItemType = [int]$Node.Type
        $this.Items = NotNull $Node.Items
        $this.Folders = [OlFolders]::new($this)
    }

    # Copies this folder, its items and its subfolders under Destination, and returns the copy.
    [object] CopyTo($Destination) {
        return $Destination.Folders.AddNode(($this.Node | ConvertTo-Json -Depth 64 | ConvertFrom-Json -AsHashtable))
    }
}

class OlFolders : System.Collections.IEnumerable {
    hidden [object]$Parent

    OlFolders($Parent) { $this.Parent = $Parent }

    [System.Collections.IEnumerator] GetEnumerator() {
        $p = $this.Parent
        return @(NotNull $p.Node.Folders | ForEach-Object { [OlFolder]::new($p.Store, $_, $p.FolderPath + '\' + $_.Name) }).GetEnumerator()
    }

    # A new folder holds items of its parent's kind, as in Outlook.
    [object] Add([string]$Name) {
        return $this.AddNode(@{ Name = $Name; Type = $this.Parent.DefaultItemType; Items = @(); Folders = @() })
    }

    [object] AddNode([hashtable]$Node) {
        $p = $this.Parent
        $p.Node.Folders = @(NotNull $p.Node.Folders) + $Node
        $p.Store.Save()
        return [OlFolder]::new($p.Store, $Node, $p.FolderPath + '\' + $Node.Name)
    }
}

function NewOutlookApplication { [OlApplication]::new() }
