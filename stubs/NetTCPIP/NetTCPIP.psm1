# Stand-in for Windows' NetTCPIP module, for running NetworkPolicy.ps1 off Windows.
# Holds only Get-NetRoute as that script calls it, reading the routes kept in the JSON file
# named by $env:NETWORK_STUB_STATE: { "routes": [ { "DestinationPrefix": ..., "InterfaceAlias": ... } ] }.

function Get-NetRoute
{
    [CmdletBinding()]
    param([Parameter(Mandatory = $true)][string]$DestinationPrefix, [Parameter(Mandatory = $true)][string]$InterfaceAlias)
    $routes = if (Test-Path -LiteralPath $env:NETWORK_STUB_STATE) { ([IO.File]::ReadAllText($env:NETWORK_STUB_STATE) | ConvertFrom-Json).routes }
    $found = @($routes | Where-Object { $_ -and $_.DestinationPrefix -eq $DestinationPrefix -and $_.InterfaceAlias -eq $InterfaceAlias })
    if (-not $found) { Write-Error "No route to $DestinationPrefix on $InterfaceAlias." -Category ObjectNotFound; return }
    $found
}

Export-ModuleMember -Function Get-NetRoute
