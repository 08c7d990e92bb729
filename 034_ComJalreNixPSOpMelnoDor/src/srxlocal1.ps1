# srxlocal1.ps1: the JalreNix job script that PSRunner runs in RalroTro's runspace.
# $SRX (set by PSRunner): SRXPayload, SRXPayloadKind, SRXProfiles, SRXArgs, SRXArgNames, SRXTargets,
#   SRXImports, SRXSnapIns, SRXRemote (the text of srxremote11.ps1), SRXPayloadStarted and SRXEnv.
# A parameter's value is an object, or a string: '' means the plain string PSRunner set as the variable
#   of the parameter's name, any other string is the value ExpressionParser checked as the -Value of
#   Set-Variable, so it is evaluated the same way (if that fails, the text itself is passed).
# The payload runs through srxremote11.ps1: here when there is no remote hop, else through the hops.
# PSRunner reads back $SRX.SRXEnv: SRXTermError ($false once the payload ran without a terminating
#   error), ResultMessage, ResultList, ResultList2, ResultEmail, ReportEmail, ResultHtml,
#   ResultObjectJSON and SRXOutObjects (the payload's output objects).
[CmdletBinding()]
param()

$SRXEnv = $SRX.SRXEnv

# The payload of a target test (ScriptJobPS: PayloadKind.SRXDummy): it runs where a job's payload runs and
# reports where that is, as the job's message and in its report; remote hops get it as a profile text.
function Test-SRXTarget
{
    $SRXEnv.ResultMessage = "Target reached: $([Environment]::MachineName) as $([Environment]::UserDomainName)\$([Environment]::UserName), PowerShell $($PSVersionTable.PSVersion) on $([Environment]::OSVersion.VersionString)."
    $SRXEnv.ResultMessage
}

$SRXArgs = @{}
foreach ($SRXName in @($SRX.SRXArgNames))
{
    $SRXValue = $SRX.SRXArgs[$SRXName]
    if ($SRXValue -is [string])
    {
        if ($SRXValue -eq '') { $SRXValue = Get-Variable -Name $SRXName -Scope Global -ValueOnly }
        else
        {
            try { Invoke-Expression "Set-Variable -Name SRXValue -Value $SRXValue" }
            catch { $Error.RemoveAt(0) }
        }
    }
    $SRXArgs[$SRXName] = $SRXValue
}

# Remote hops are the connection targets; a final implicit remoting target imports its session here,
# a final service target (O365, code) runs here.
$SRXHops = @($SRX.SRXTargets | Where-Object { $_.SRXTargetTypes -contains 'TargetConnection' })
$SRXImplicit = $null
if ($SRXHops.Count -gt 0 -and $SRXHops[-1].SRXTarget.ImplicitRemoting)
{
    $SRXImplicit = $SRXHops[-1]
    $SRXHops = @($SRXHops | Select-Object -SkipLast 1)
}

$SRXIn = @{
    SRXTargets = $SRXHops; SRXImplicit = $SRXImplicit; SRXRemote = $SRX.SRXRemote
    SRXPayload = $SRX.SRXPayload; SRXPayloadKind = $SRX.SRXPayloadKind; SRXProfiles = $SRX.SRXProfiles
    SRXImports = $SRX.SRXImports; SRXSnapIns = $SRX.SRXSnapIns; SRXArgs = $SRXArgs; SRXEnv = $SRXEnv
}
if ($SRXHops.Count -gt 0)
{
    # The remote end gets the text of the local files.
    $SRXIn.SRXProfileTexts = @($SRX.SRXProfiles | ForEach-Object { Get-Content -LiteralPath $_ -Raw }) + "function Test-SRXTarget {${function:Test-SRXTarget}}"
    if ([int]$SRX.SRXPayloadKind -eq 0) { $SRXIn.SRXPayloadText = Get-Content -LiteralPath $SRX.SRXPayload -Raw }
}

$SRXOut = New-Object System.Collections.ArrayList
$SRX.SRXPayloadStarted = [DateTime]::UtcNow

& ([scriptblock]::Create($SRX.SRXRemote)) $SRXIn | ForEach-Object {
    if ($null -ne $_ -and $null -ne $_.PSObject.Properties['SRXEnvBack'])
    {
        $SRXBack = $_.SRXEnvBack
        if (-not [object]::ReferenceEquals($SRXBack, $SRXEnv))
        {
            # Deserialized values come wrapped: lists and plain values are unwrapped, objects stay.
            foreach ($k in @($SRXBack.Keys))
            {
                $v = $SRXBack[$k]
                if ($null -ne $v -and $v.PSObject.BaseObject -isnot [System.Management.Automation.PSCustomObject]) { $v = $v.PSObject.BaseObject }
                $SRXEnv[$k] = $v
            }
        }
    }
    else
    {
        if ($null -ne $_ -and $_ -isnot [System.Management.Automation.ErrorRecord]) { [void]$SRXOut.Add($_) }
        $_
    }
}

$SRXEnv.SRXOutObjects = $SRXOut.ToArray()
