# Manifest of the JalreNix service administration module (binary module Com.JalreNix.BE.PsModule.dll)
@{
    RootModule           = 'Com.JalreNix.BE.PsModule.dll'
    ModuleVersion        = '1.0.0'
    GUID                 = 'd629b0e2-8bd0-4d26-b062-3291e049814a'
    Author               = 'JalreNix'
    CompanyName          = 'JalreNix'
    Description          = 'Administration of the JalreNix (Dalviren) service: service control, settings, connectors, licence.'
    PowerShellVersion    = '7.6'
    CompatiblePSEditions = @('Core')
    CmdletsToExport      = @(
        'Get-DalvirenService', 'Start-DalvirenService', 'Stop-DalvirenService', 'Restart-DalvirenService',
        'Get-DalvirenPsModule', 'Set-DalvirenPsModule', 'Add-DalvirenPsModule', 'Remove-DalvirenPsModule',
        'Get-DalvirenCorsOrigin', 'Set-DalvirenCorsOrigin', 'Add-DalvirenCorsOrigin', 'Remove-DalvirenCorsOrigin',
        'Get-DalvirenUri', 'Get-DalvirenVersion', 'Get-DalvirenSettings', 'Set-DalvirenSettings',
        'Get-DalvirenEMailNotificationConnector', 'Set-DalvirenEMailNotificationConnector', 'Test-DalvirenEMailNotificationConnector',
        'Get-DalvirenEMailInboundConnector', 'Set-DalvirenEMailInboundConnector', 'Test-DalvirenEMailInboundConnector',
        'Get-DalvirenPasswordServerConnector', 'Set-DalvirenPasswordServerConnector', 'Set-DalvirenCyberArkConnector',
        'Get-DalvirenSqlConnector', 'Set-DalvirenSqlConnector',
        'Get-DalvirenLicense', 'Initialize-DalvirenLicense', 'Update-DalvirenLicense',
        'Register-DalvirenLicensedUser', 'Enable-DalvirenLicensedUser', 'Disable-DalvirenLicensedUser', 'Get-DalvirenLicensedUserEx'
    )
    FunctionsToExport    = @()
    VariablesToExport    = @()
    AliasesToExport      = @()
}
