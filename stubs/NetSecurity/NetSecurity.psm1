# Stand-in for Windows' NetSecurity module, for running NetworkPolicy.ps1 off Windows.
# Holds only the cmdlets and parameters that script calls. Firewall profiles and rules live in
# the JSON file named by $env:NETWORK_STUB_STATE (shared with the NetTCPIP stand-in's routes).

function Read-State
{
    $state = if (Test-Path -LiteralPath $env:NETWORK_STUB_STATE) { [IO.File]::ReadAllText($env:NETWORK_STUB_STATE) | ConvertFrom-Json } else { [pscustomobject]@{} }
    if (-not $state.profiles)
    {
        $defaults = @('Domain', 'Private', 'Public' | ForEach-Object { [pscustomobject]@{ Name = $_; DefaultOutboundAction = 'NotConfigured' } })
        $state | Add-Member -Force profiles $defaults
    }
    $state | Add-Member -Force rules @($state.rules | Where-Object { $_ })
    $state
}

function Write-State($state)
{
    [IO.File]::WriteAllText($env:NETWORK_STUB_STATE, (ConvertTo-Json -Depth 5 $state))
}

function Get-NetFirewallProfile
{
    (Read-State).profiles
}

function Set-NetFirewallProfile
{
    param([Parameter(Mandatory = $true)][string]$Name, [Parameter(Mandatory = $true)][ValidateSet('NotConfigured', 'Allow', 'Block')][string]$DefaultOutboundAction)
    $state = Read-State
    $found = @($state.profiles | Where-Object Name -eq $Name)
    if (-not $found) { throw "No firewall profile named $Name." }
    $found | ForEach-Object { $_.DefaultOutboundAction = $DefaultOutboundAction }
    Write-State $state
}

function Get-NetFirewallRule
{
    [CmdletBinding()]
    param([Parameter(Mandatory = $true)][string]$Name)
    $found = @((Read-State).rules | Where-Object Name -eq $Name)
    if (-not $found) { Write-Error "No firewall rule named $Name." -Category ObjectNotFound; return }
    $found
}

function Remove-NetFirewallRule
{
    param([Parameter(Mandatory = $true)][string]$Name)
    $state = Read-State
    if (-not ($state.rules | Where-Object Name -eq $Name)) { throw "No firewall rule named $Name." }
    $state.rules = @($state.rules | Where-Object Name -ne $Name)
    Write-State $state
}

function New-NetFirewallRule
{
    param(
        [Parameter(Mandatory = $true)][string]$Name, [string]$DisplayName,
        [ValidateSet('Inbound', 'Outbound')][string]$Direction, [ValidateSet('Allow', 'Block')][string]$Action,
        [string]$InterfaceAlias, [string]$Protocol, [string]$RemoteAddress, [string]$RemotePort
    )
    $state = Read-State
    if ($state.rules | Where-Object Name -eq $Name) { throw "A firewall rule named $Name already exists." }
    $rule = [pscustomobject]@{
        Name = $Name; DisplayName = $DisplayName; Direction = $Direction; Action = $Action
        InterfaceAlias = $InterfaceAlias; Protocol = $Protocol; RemoteAddress = $RemoteAddress; RemotePort = $RemotePort
    }
    $state.rules = @($state.rules) + $rule
    Write-State $state
    $rule
}

Export-ModuleMember -Function Get-NetFirewallProfile, Set-NetFirewallProfile, Get-NetFirewallRule, Remove-NetFirewallRule, New-NetFirewallRule
