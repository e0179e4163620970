using System;
using System.Collections.Generic;

namespace SyneBex.Core.Credentials
{
    /// <summary>
    /// Everything about one stored credential: which field names it, which file holds it, the section
    /// and key in that file, whether it is a secret, its INI default, and what to fall back to when the
    /// entry is empty.
    /// </summary>
    public sealed class CredentialFieldInfo
    {
        /// <param name="slotCount">
        /// How many logins the field holds; slots after the first use suffixed INI keys
        /// (<see cref="KeyForSlot"/>).
        /// </param>
        public CredentialFieldInfo(
            CredentialField field,
            CredentialIniFile file,
            string section,
            string key,
            bool isSecret,
            string iniDefault = "",
            string fallbackWhenEmpty = null,
            int slotCount = 1)
        {
            // At least one slot is required; KeyForSlot uses the bare key for slot 1.
            if (slotCount < 1) throw new ArgumentOutOfRangeException("slotCount", slotCount, "A field needs at least one slot.");
            Field = field;
            File = file;
            Section = section;
            Key = key;
            IsSecret = isSecret;
            // IniDefault is what a missing INI entry reads as. FallbackWhenEmpty is what an empty
            // value is replaced with, so the two can differ (for example, an empty password
            // default with a 7654321 fallback).
            IniDefault = iniDefault;
            FallbackWhenEmpty = fallbackWhenEmpty;
            SlotCount = slotCount;
        }

        /// <summary>The field that names this credential.</summary>
        public CredentialField Field { get; }

        /// <summary>The INI file the value is stored in.</summary>
        public CredentialIniFile File { get; }

        /// <summary>The INI section the value is stored under.</summary>
        public string Section { get; }

        /// <summary>The INI key the value is stored under.</summary>
        public string Key { get; }

        /// <summary>True for passwords and tokens.</summary>
        public bool IsSecret { get; }

        /// <summary>The INI default value.</summary>
        public string IniDefault { get; }

        /// <summary>The value used when the entry is empty, or <c>null</c> for none.</summary>
        public string FallbackWhenEmpty { get; }

        /// <summary>
        /// How many login slots the field holds.
        /// </summary>
        public int SlotCount { get; }

        /// <summary>
        /// The INI key for a field's slot: slot 1 is the bare <see cref="Key"/>; later slots are the bare
        /// key followed by the slot number.
        /// </summary>
        public string KeyForSlot(int slot)
        {
            // Slots are 1-based and bounded by SlotCount. A single-slot field such as SNMPType
            // only accepts slot 1.
            if (slot < 1 || slot > SlotCount) throw new ArgumentOutOfRangeException("slot", slot, "Slot must be between 1 and " + SlotCount + " for " + Field + ".");
            // Later slots append the number directly. For example, "Password" becomes "Password2"
            // for slot 2 and "Password3" for slot 3.
            return slot == 1 ? Key : Key + slot;
        }
    }

    /// <summary>
    /// The single source of truth for where each managed credential is stored and what it falls back to.
    /// One row per <see cref="CredentialField"/>.
    /// </summary>
    public static class CredentialMap
    {
        // Section names, named once so the table below reads as data rather than repetition.
        private const string Credentials = "Credentials";
        /// <summary>
        /// The same section name may appear in different files. Section plus key is unique only
        /// together with File; for example, "Password" under Credentials exists in both the worker
        /// file and the mail client file.
        /// </summary>
        private const string Settings = "Settings";
        private const string OtherPasswords = "OtherPasswords";

        /// <summary>
        /// The fallback for the device password fields.
        /// </summary>
        public const string DefaultDevicePassword = "7654321";

        /// <summary>
        /// The fallback for the service-mode PIN.
        /// </summary>
        public const string DefaultServiceModePin = "11111111";

        /// <summary>
        /// The SNMP type token for SNMPv3 (<see cref="CredentialField.SnmpType"/>).
        /// </summary>
        public const string SnmpTypeV3 = "v3";

        /// <summary>The SNMP type token for SNMPv1.</summary>
        public const string SnmpTypeV1 = "v1";

        /// <summary>The login slot count for the multi-slot fields.</summary>
        public const int DeviceCredentialSlotCount = 3;

        /// <summary>Every mapped credential, in a stable order.</summary>
        public static IReadOnlyList<CredentialFieldInfo> All
        {
            // This returns the table array itself in its fixed order. Consumers should treat it as
            // read-only and may rely on the order.
            get { return AllFields; }
        }

        /// <summary>The mapping for one field, or throws if it is unmapped.</summary>
        public static CredentialFieldInfo For(CredentialField field)
        {
            // The lookup is a linear scan and the first matching row wins, so a duplicated field
            // would hide its later row.
            foreach (CredentialFieldInfo info in AllFields)
            {
                if (info.Field == field) return info;
            }

            // An unmapped field throws rather than returning null, so a new CredentialField value
            // without a row fails on first use.
            throw new KeyNotFoundException("No INI mapping is defined for the field " + field + ".");
        }

        /// <summary>
        /// Every credential field, its file, its keys, and its defaults.
        /// </summary>
        private static readonly CredentialFieldInfo[] AllFields = new CredentialFieldInfo[]
        {
            new CredentialFieldInfo(CredentialField.DeviceAuthenticationId, CredentialIniFile.Worker, Credentials, "Username", isSecret: false, iniDefault: DefaultDevicePassword, slotCount: DeviceCredentialSlotCount),
            new CredentialFieldInfo(CredentialField.DeviceAuthenticationPassword, CredentialIniFile.Worker, Credentials, "Password", isSecret: true, iniDefault: "", fallbackWhenEmpty: DefaultDevicePassword, slotCount: DeviceCredentialSlotCount),
            new CredentialFieldInfo(CredentialField.ServiceModePin, CredentialIniFile.Worker, Credentials, "SMPin", isSecret: true, iniDefault: "", fallbackWhenEmpty: DefaultServiceModePin, slotCount: DeviceCredentialSlotCount),
            new CredentialFieldInfo(CredentialField.MfpRuiUser, CredentialIniFile.Worker, Credentials, "MfpRuiUser", isSecret: false, iniDefault: "Administrator", slotCount: DeviceCredentialSlotCount),
            new CredentialFieldInfo(CredentialField.MfpRuiPassword, CredentialIniFile.Worker, Credentials, "MfpRuiPass", isSecret: true, iniDefault: "", fallbackWhenEmpty: DefaultDevicePassword, slotCount: DeviceCredentialSlotCount),
            new CredentialFieldInfo(CredentialField.LbpRuiPassword, CredentialIniFile.Worker, Credentials, "LBPRuiPass", isSecret: true, iniDefault: "", fallbackWhenEmpty: DefaultDevicePassword, slotCount: DeviceCredentialSlotCount),

            new CredentialFieldInfo(CredentialField.UniversalLoginManagerUser, CredentialIniFile.Worker, Credentials, "LMUser", isSecret: false, slotCount: DeviceCredentialSlotCount),
            new CredentialFieldInfo(CredentialField.UniversalLoginManagerPassword, CredentialIniFile.Worker, Credentials, "LMPass", isSecret: true, iniDefault: "", slotCount: DeviceCredentialSlotCount),
            new CredentialFieldInfo(CredentialField.UniversalLoginManagerPin, CredentialIniFile.Worker, Credentials, "LMPin", isSecret: true, iniDefault: "", slotCount: DeviceCredentialSlotCount),
            new CredentialFieldInfo(CredentialField.UniFlowOnlineUser, CredentialIniFile.Worker, Credentials, "uFOUser", isSecret: false, slotCount: DeviceCredentialSlotCount),
            new CredentialFieldInfo(CredentialField.UniFlowOnlinePassword, CredentialIniFile.Worker, Credentials, "uFOPass", isSecret: true, iniDefault: "", slotCount: DeviceCredentialSlotCount),
            new CredentialFieldInfo(CredentialField.UniFlowOnlineTotpSecret, CredentialIniFile.Worker, Credentials, "uFOTOTPSecret", isSecret: true, iniDefault: "", slotCount: DeviceCredentialSlotCount),

            new CredentialFieldInfo(CredentialField.Snmpv3User, CredentialIniFile.Onboarding, Settings, "SNMPv3User", isSecret: false, iniDefault: "", slotCount: DeviceCredentialSlotCount),
            new CredentialFieldInfo(CredentialField.Snmpv3Password, CredentialIniFile.Onboarding, Settings, "SNMPv3Pass", isSecret: true, iniDefault: "", slotCount: DeviceCredentialSlotCount),
            new CredentialFieldInfo(CredentialField.SnmpCommunity, CredentialIniFile.Onboarding, Settings, "SNMPCommunity", isSecret: false, iniDefault: "", slotCount: DeviceCredentialSlotCount),
            // SNMPType is one value for the whole data set, so it has a single slot.
            new CredentialFieldInfo(CredentialField.SnmpType, CredentialIniFile.Onboarding, Settings, "SNMPType", isSecret: false, iniDefault: SnmpTypeV1),

            new CredentialFieldInfo(CredentialField.WebAdminUser, CredentialIniFile.WebService, Credentials, "AdminUser", isSecret: false, iniDefault: ""),
            new CredentialFieldInfo(CredentialField.WebAdminPassword, CredentialIniFile.WebService, Credentials, "AdminPass", isSecret: true, iniDefault: ""),
            new CredentialFieldInfo(CredentialField.WebUserUser, CredentialIniFile.WebService, Credentials, "UserUser", isSecret: false, iniDefault: ""),
            new CredentialFieldInfo(CredentialField.WebUserPassword, CredentialIniFile.WebService, Credentials, "UserPass", isSecret: true, iniDefault: ""),
            new CredentialFieldInfo(CredentialField.WebCertificatePassword, CredentialIniFile.WebService, Credentials, "CertificatePass", isSecret: true, iniDefault: ""),

            new CredentialFieldInfo(CredentialField.SmtpUser, CredentialIniFile.MailClient, Credentials, "UserName", isSecret: false),
            new CredentialFieldInfo(CredentialField.SmtpPassword, CredentialIniFile.MailClient, Credentials, "Password", isSecret: true),

            new CredentialFieldInfo(CredentialField.Pkcs12Password, CredentialIniFile.Service, OtherPasswords, "PKCS12MI", isSecret: true, iniDefault: ""),
            new CredentialFieldInfo(CredentialField.ApiPassword, CredentialIniFile.Service, OtherPasswords, "APIPass", isSecret: true, iniDefault: ""),
            new CredentialFieldInfo(CredentialField.ApiPassword2, CredentialIniFile.Service, OtherPasswords, "APIPass2", isSecret: true, iniDefault: ""),

        };
    }
}
