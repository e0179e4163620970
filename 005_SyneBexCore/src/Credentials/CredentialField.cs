namespace SyneBex.Core.Credentials
{
    /// <summary>Every credential that CredentialMap describes.</summary>
    public enum CredentialField
    {
        DeviceAuthenticationId,
        DeviceAuthenticationPassword,
        ServiceModePin,
        MfpRuiUser,
        MfpRuiPassword,
        LbpRuiPassword,
        UniversalLoginManagerUser,
        UniversalLoginManagerPassword,
        UniversalLoginManagerPin,
        UniFlowOnlineUser,
        UniFlowOnlinePassword,
        UniFlowOnlineTotpSecret,
        Snmpv3User,
        Snmpv3Password,
        SnmpCommunity,
        SnmpType,
        WebAdminUser,
        WebAdminPassword,
        WebUserUser,
        WebUserPassword,
        WebCertificatePassword,
        SmtpUser,
        SmtpPassword,
        Pkcs12Password,
        ApiPassword,
        ApiPassword2
    }

    /// <summary>The INI file a credential lives in (see AppPaths).</summary>
    public enum CredentialIniFile
    {
        Worker,
        Onboarding,
        WebService,
        MailClient,
        Service
    }
}
