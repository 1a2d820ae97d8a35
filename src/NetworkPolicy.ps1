# Kill switch and route check for the fendalor tunnel, run by the service as
#   powershell.exe -File NetworkPolicy.ps1 -Operation Apply|Clear|Health
# with one JSON object on standard input. Any failure exits nonzero.
param(
    [Parameter(Mandatory = $true)]
    [ValidateSet('Apply', 'Clear', 'Health')]
    [string]$Operation
)

$ErrorActionPreference = 'Stop'
$Tunnel = 'fendalor'
$Plan = Join-Path (Join-Path (Join-Path $env:ProgramData 'FENDALOR') 'Service') 'policy-plan.json'

# Undoes what the plan records: the rules it added and each profile's default outbound action.
function Undo-Plan
{
    if (-not (Test-Path -LiteralPath $Plan)) { return }
    $recorded = [IO.File]::ReadAllText($Plan) | ConvertFrom-Json
    foreach ($name in @($recorded.rules))
    {
        if (Get-NetFirewallRule -Name $name -ErrorAction SilentlyContinue) { Remove-NetFirewallRule -Name $name }
    }
    foreach ($setting in @($recorded.profiles))
    {
        Set-NetFirewallProfile -Name $setting.name -DefaultOutboundAction $setting.defaultOutboundAction
    }
    Remove-Item -LiteralPath $Plan -Force
}

try
{
    $request = [Console]::In.ReadToEnd() | ConvertFrom-Json
    switch ($Operation)
    {
        'Health'
        {
            $ready = $true
            foreach ($ip in @($request.dns))
            {
                $prefix = if ($ip.Contains(':')) { "$ip/128" } else { "$ip/32" }
                if (-not (Get-NetRoute -DestinationPrefix $prefix -InterfaceAlias $Tunnel -ErrorAction SilentlyContinue)) { $ready = $false }
            }
            Write-Output (ConvertTo-Json -Compress @{ routeReady = $ready })
        }
        'Clear'
        {
            Undo-Plan
        }
        'Apply'
        {
            Undo-Plan
            if (-not $request.killSwitch) { break }
            $rules = @(
                @{ Name = 'FENDALOR-Tunnel'; InterfaceAlias = $Tunnel }
            )
            if ($request.endpoint)
            {
                $rules += @{ Name = 'FENDALOR-Endpoint'; Protocol = 'UDP'; RemoteAddress = $request.endpoint; RemotePort = $request.endpointPort }
            }
            if ($request.allowLocalNetwork)
            {
                $rules += @{ Name = 'FENDALOR-LocalNetwork'; RemoteAddress = 'LocalSubnet' }
            }
            $profiles = @(Get-NetFirewallProfile | ForEach-Object { @{ name = $_.Name; defaultOutboundAction = "$($_.DefaultOutboundAction)" } })
            # The plan is written before anything changes, so a failure half-way can still be undone.
            $record = ConvertTo-Json -Depth 4 @{ rules = @($rules | ForEach-Object { $_.Name }); profiles = $profiles }
            [IO.File]::WriteAllText($Plan, $record)
            foreach ($rule in $rules)
            {
                New-NetFirewallRule -DisplayName $rule.Name -Direction Outbound -Action Allow @rule | Out-Null
            }
            foreach ($setting in $profiles)
            {
                Set-NetFirewallProfile -Name $setting.name -DefaultOutboundAction Block
            }
        }
    }
    exit 0
}
catch
{
    [Console]::Error.WriteLine($_.Exception.Message)
    exit 1
}
