# Stand-in for the Windows DNS Server PowerShell module (DnsServer), which can't be had here.
# A DNS server is a folder under the one that $env:DNSSERVER_ZONES names; each of its zones is a zone file <zone>.dns
# in master file format, one record a line ('@' is the zone apex, a line starting with blanks keeps the last owner).

function Get-DnsServerZone {
    param([string]$ComputerName)
    $folder = Join-Path $env:DNSSERVER_ZONES $ComputerName
    if (-not (Test-Path -PathType Container $folder)) {
        Write-Error "Failed to enumerate zones from the server $ComputerName."
        return
    }
    Get-ChildItem $folder -Filter '*.dns' | ForEach-Object { [pscustomobject]@{ ZoneName = $_.BaseName; ZoneType = 'Primary' } }
}

function Get-DnsServerResourceRecord {
    param(
        [Parameter(Mandatory, ValueFromPipelineByPropertyName)][string]$ZoneName,
        [Parameter(Mandatory)][ValidateSet('A')][string]$RRType,
        [string]$ComputerName)
    process {
        $owner = '@'
        foreach ($line in Get-Content (Join-Path $env:DNSSERVER_ZONES $ComputerName "$ZoneName.dns")) {
            $text = ($line -split ';')[0]
            $fields = @(-split $text)
            if ($fields.Count -eq 0 -or $fields[0].StartsWith('$')) { continue }
            if ($text -notmatch '^\s') {
                $owner, $fields = $fields
            }
            # skip the TTL and the class before the record type
            $fields = @($fields | Where-Object { $_ -notmatch '^(\d+|IN)$' })
            if ($fields[0] -eq $RRType) {
                [pscustomobject]@{ HostName = $owner; RecordType = $RRType; RecordData = [pscustomobject]@{ IPv4Address = [ipaddress]$fields[1] } }
            }
        }
    }
}

Export-ModuleMember -Function Get-DnsServerZone, Get-DnsServerResourceRecord
