# srxremote11.ps1: runs a JalreNix job payload where it is invoked, or hands the job on through a
# remote session to the next target of SRXTargets (it invokes itself there; srxlocal1.ps1 starts it).
# $SRXIn: SRXTargets (session ingredients, the next hop first), SRXRemote (the text of this script),
#   SRXPayload, SRXPayloadKind (0 file, 1 command, 2 script block, 3 function), SRXPayloadText (a file's
#   text, remote only), SRXProfiles / SRXProfileTexts, SRXImports, SRXSnapIns, SRXImplicit (ingredients
#   of an implicit remoting target), SRXArgs (parameter name = value) and SRXEnv.
# Output: the payload's output, then [pscustomobject]@{ SRXEnvBack = $SRXEnv } for the caller.
param([hashtable]$SRXIn)

function New-SRXSession($SRXIngredients)
{
    $t = $SRXIngredients.SRXTarget
    $p = @{}
    if ("$($t.TargetKind)" -in 'SSH', '3') # ConnectionTypes.SSH (by name once deserialized)
    {
        $p.HostName = $t.ComputerName
        if ($null -ne $SRXIngredients.SRXCred) { $p.UserName = $SRXIngredients.SRXCred.UserName }
    }
    else
    {
        $o = New-PSSessionOption
        foreach ($k in @($SRXIngredients.SRXOpts.Keys)) { $o.$k = $SRXIngredients.SRXOpts[$k] }
        $p.SessionOption = $o
        if ("$($t.SRXRemotingURI)" -match '://') { $p.ConnectionUri = $t.SRXRemotingURI }
        else
        {
            $p.ComputerName = $t.ComputerName
            if ($t.UseSSL) { $p.UseSSL = $true }
            if ($t.UriApplicationName) { $p.ApplicationName = $t.UriApplicationName }
        }
        if ($t.PSConfigName) { $p.ConfigurationName = $t.PSConfigName }
        if ($null -ne $t.PSAuth) { $p.Authentication = "$($t.PSAuth)" }
        if ($null -ne $SRXIngredients.SRXCred) { $p.Credential = $SRXIngredients.SRXCred }
    }
    if ($t.Port -gt 0 -and -not $p.ConnectionUri) { $p.Port = $t.Port }
    New-PSSession @p -ErrorAction Stop
}

$SRXEnv = $SRXIn.SRXEnv

if (@($SRXIn.SRXTargets).Count -gt 0)
{
    $SRXNext = $SRXIn.Clone()
    $SRXNext.SRXTargets = @($SRXIn.SRXTargets | Select-Object -Skip 1)
    $SRXSession = $null
    try
    {
        $SRXSession = New-SRXSession @($SRXIn.SRXTargets)[0]
        Invoke-Command -Session $SRXSession -ScriptBlock ([scriptblock]::Create($SRXIn.SRXRemote)) -ArgumentList $SRXNext
    }
    catch
    {
        if ($PSSenderInfo) { Write-Error -Message "$_`n$($_.InvocationInfo.PositionMessage)" } else { $_ }
    }
    finally
    {
        if ($SRXSession) { Remove-PSSession $SRXSession }
    }
    return
}

try
{
    foreach ($m in @($SRXIn.SRXImports)) { if ($m) { Import-Module $m -ErrorAction Stop } }
    foreach ($s in @($SRXIn.SRXSnapIns)) { if ($s) { Add-PSSnapin $s -ErrorAction Stop } }
    if ($SRXIn.SRXImplicit) { $null = Import-PSSession -Session (New-SRXSession $SRXIn.SRXImplicit) -AllowClobber }

    if ($SRXIn.SRXProfileTexts) { foreach ($t in $SRXIn.SRXProfileTexts) { . ([scriptblock]::Create($t)) } }
    else { foreach ($f in @($SRXIn.SRXProfiles)) { if ($f) { . $f } } }

    $SRXCommand = $SRXIn.SRXPayload
    if ($SRXIn.SRXPayloadText) { $SRXCommand = [scriptblock]::Create($SRXIn.SRXPayloadText) }
    elseif ([int]$SRXIn.SRXPayloadKind -eq 2) { $SRXCommand = [scriptblock]::Create($SRXIn.SRXPayload) }

    $SRXNamed = @{}
    foreach ($k in @($SRXIn.SRXArgs.Keys))
    {
        $v = $SRXIn.SRXArgs[$k]
        if ($null -ne $v -and ($v.PSObject.TypeNames -match 'SRX\.SessionIngredients$')) { $v = New-SRXSession $v }
        $SRXNamed[$k] = $v
    }

    & $SRXCommand @SRXNamed

    $SRXEnv.SRXTermError = $false
}
catch
{
    # A terminating error leaves SRXTermError set; locally the record is already in $Error, remotely
    # it goes back as a plain error (a thrown one would stop the caller before SRXEnvBack).
    if ($PSSenderInfo) { Write-Error -Message "$_`n$($_.InvocationInfo.PositionMessage)" } else { $_ }
}

[pscustomobject]@{ SRXEnvBack = $SRXEnv }
