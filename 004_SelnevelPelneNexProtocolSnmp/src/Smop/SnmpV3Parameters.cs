using System;
using System.Diagnostics.CodeAnalysis;
using Selnevel.PelneNex.Protocol.Snmp.Message;
using static Selnevel.PelneNex.Protocol.Snmp.Message.Constants;

namespace Selnevel.PelneNex.Protocol.Snmp.Smop
{
    /// <summary>
    /// SnmpV3 Paremters to connect to the agent.<br />
    /// </summary>
    public class SnmpV3Parameters : SnmpParameters
    {
        /// <summary>
        /// Authentication hash algorithm.
        /// </summary>
        [SuppressMessage("Microsoft.Design", "CA1028:EnumStorageShouldBeInt32", Justification="MD5, SHA1 is defined to RFC3414(USM).")]
        public enum AuthenticationHashAlgorithm : int
        {
            /// <summary>
            /// no authenticate
            /// </summary>
            NOHASH = 0,

            /// <summary>
            /// MD5
            /// </summary>
            MD5 = 2,

            /// <summary>
            /// SHA1 
            /// </summary>
            SHA1 = 3,

            /// <summary>
            /// SHA2 based on RFC7860, and Fit for JDMK5.
            /// </summary>
            SHA256 = 5,

            /// <summary>
            /// SHA2 based on RFC7860, and Fit for JDMK5.
            /// </summary>
            SHA384 = 6,

            /// <summary>
            /// SHA2 based on RFC7860, and Fit for JDMK5.
            /// </summary>
            SHA512 = 7
        };

        /// <summary>
        /// Privacy algorithm.
        /// </summary>
        [SuppressMessage("Microsoft.Design", "CA1028:EnumStorageShouldBeInt32", Justification="AES128, DES are defined to RFC3826(USM-AES) and RFC3414(USM-DES).")]
        public enum PrivacyAlgorithm : int
        {
            /// <summary>
            /// no encrypte
            /// </summary>
            NOPRIV = 0,

            /// <summary>
            /// DES
            /// </summary>
            DES = 2,

            /// <summary>
            /// AES128 bit
            /// </summary>   
            AES128 = 4
        };

        internal enum SecurityLevel : int
        {
            NoAuthNoPriv = 0,
            AuthNoPriv = 1,
            AuthPriv = 3
        };

	    public string UserName { get; private set; }

        public AuthenticationHashAlgorithm HashAlgorithmInfo { get; private set; }

	    public string AuthenticationPassword { get; private set; }

	    public PrivacyAlgorithm PrivacyAlgorithmInfo { get; private set; }

        public string PrivacyPassword { get; private set; }

		public string ContextName { get; private set; }

        /// <summary>
        /// Derived from the two algorithm settings: no hash always means NoAuthNoPriv whatever the
        /// privacy setting, because privacy needs authentication.
        /// </summary>
        internal SecurityLevel SecurityLV
        {
            get
            {
                var retLV = SecurityLevel.NoAuthNoPriv;
                if (HashAlgorithmInfo != AuthenticationHashAlgorithm.NOHASH)
                {
                    // Example: SHA1 with NOPRIV gives AuthNoPriv (1); SHA1 with AES128 gives
                    // AuthPriv (3).
                    retLV = (PrivacyAlgorithmInfo == PrivacyAlgorithm.NOPRIV) ?
                              SecurityLevel.AuthNoPriv : SecurityLevel.AuthPriv;
                }
                return retLV;
            }
        }

        /// <summary>
        /// Works as a cast only because the SecurityLevel values 0, 1 and 3 equal the MsgFlags
        /// values NoAuthNoPriv, AuthNoPriv and AuthPriv.
        /// </summary>
        public MsgFlags MsgFlag => (MsgFlags)SecurityLV;


        /// <summary>
        /// The defaults ask for MD5 authentication and AES128 privacy, so a bare instance is
        /// AuthPriv with empty user and passwords. ContextName stays null until it is set.
        /// </summary>
        public SnmpV3Parameters()
        {
            UserName = "";

            HashAlgorithmInfo = AuthenticationHashAlgorithm.MD5;
            AuthenticationPassword = "";

            PrivacyAlgorithmInfo = PrivacyAlgorithm.AES128;
            PrivacyPassword = "";
        }

        /// <summary>
        /// The preferences must be SnmpV3Preferences; any other type fails the cast and turns into
        /// an ArgumentException.
        /// </summary>
        public override SnmpRequester CreateRequester(SnmpPreferences i_prefs)
        {
            try
            {
                // A null i_prefs passes this cast, and the requester then makes its own
                // preferences.
                var prefs = (SnmpV3Preferences)i_prefs;
                return new SnmpV3Requester(this, prefs);
            }
            catch (InvalidCastException)
            {
                throw new ArgumentException("SnmpV1Preferences is required.");
            }
        }

        /// <summary>
        /// UserName set method.
        /// </summary>
        /// <param name="i_userName">UserName for access to a SNMPv3 agent.</param>
        public void SetUserName(string i_userName)
        {
            UserName = i_userName;
        }

        /// <summary>
        /// UserName set method.
        /// </summary>
        /// <param name="i_userName">UserName for access to a SNMPv3 agent.</param>
        /// <returns>the self instance.</returns>
        public SnmpV3Parameters WithUserName(string i_userName)
        {
            SetUserName(i_userName);
            return this;
        }

        /// <summary>
        /// AuthenticationHashAlgorithm set method.
        /// </summary>
        /// <param name="i_algorithm">Algorithm for authenticate.</param>
        public void SetAuthenticationHashAlgorithm(AuthenticationHashAlgorithm i_algorithm)
        {
            HashAlgorithmInfo = i_algorithm;
        }

        /// <summary>
        /// AuthenticationHashAlgorithm set method.
        /// </summary>
        /// <param name="i_algorithm">Algorithm for authenticate.</param>
        /// <returns>the self instance.</returns>
        public SnmpV3Parameters WithAuthenticationHashAlgorithm(AuthenticationHashAlgorithm i_algorithm)
        {
            SetAuthenticationHashAlgorithm(i_algorithm);
            return this;
        }

        /// <summary>
        /// Hash algorithm set method with algorithm by string.
        /// </summary>
        /// <param name="i_algorithm">MD5,SHA1(case-insensitive)</param>
        public void SetAuthenticationHashAlgorithm(string i_algorithm)
        {
            // Matching ignores case. Null, an empty string or any unknown name gives NOHASH, which
            // also turns privacy off through SecurityLV.
            switch (i_algorithm?.ToUpper())
            {
                case "MD5":
                    SetAuthenticationHashAlgorithm(AuthenticationHashAlgorithm.MD5);
                    break;
                case "SHA1":
                    SetAuthenticationHashAlgorithm(AuthenticationHashAlgorithm.SHA1);
                    break;
                case "SHA256":
                    SetAuthenticationHashAlgorithm(AuthenticationHashAlgorithm.SHA256);
                    break;
                case "SHA384":
                    SetAuthenticationHashAlgorithm(AuthenticationHashAlgorithm.SHA384);
                    break;
                case "SHA512":
                    SetAuthenticationHashAlgorithm(AuthenticationHashAlgorithm.SHA512);
                    break;
                default :
                    SetAuthenticationHashAlgorithm(AuthenticationHashAlgorithm.NOHASH);
                    break;
            }
        }

        /// <summary>
        /// Hash algorithm set method with algorithm by string.
        /// </summary>
        /// <param name="i_algorithm">MD5,SHA1(case-insensitive)</param>
        /// <returns>the self instance.</returns>
        public SnmpV3Parameters WithAuthenticationHashAlgorithm(string i_algorithm)
        {
            SetAuthenticationHashAlgorithm(i_algorithm);
            return this;
        }

        /// <summary>
        /// NOHASH maps to SHA1 only so the security model gets a valid algorithm; the message flags
        /// still say no authentication. The other values are cast by number, so both enums must
        /// keep the same numbers.
        /// </summary>
        internal Constants.AuthenticationHashAlgorithm ToHashAlgorithm()
        {
            return HashAlgorithmInfo == AuthenticationHashAlgorithm.NOHASH ? 
                Constants.AuthenticationHashAlgorithm.SHA1 : (Constants.AuthenticationHashAlgorithm)HashAlgorithmInfo;
        }

        /// <summary>
        /// AuthorizationPassword set method.
        /// </summary>
        /// <param name="i_password">Password for authenticate.</param>
        public void SetAuthenticalPassword(string i_password)
        {
            AuthenticationPassword = i_password;
        }

        /// <summary>
        /// AuthorizationPassword set method.
        /// </summary>
        /// <param name="i_password">Password for authenticate.</param>
        /// <returns>the self instance.</returns>
        public SnmpV3Parameters WithAuthenticalPassword(string i_password)
        {
            SetAuthenticalPassword(i_password);
            return this;
        }

        /// <summary>
        /// PrivacyAlgorithm set method.
        /// </summary>
        /// <param name="i_algorithm">Algorithm for privacy</param>
        public void SetPrivacyAlgorithm(PrivacyAlgorithm i_algorithm)
        {
            PrivacyAlgorithmInfo = i_algorithm;
        }

        /// <summary>
        /// PrivacyAlgorithm set method.
        /// </summary>
        /// <param name="i_algorithm">Algorithm for privacy</param>
        /// <returns>The self instance.</returns>
        public SnmpV3Parameters WithPrivacyAlgorithm(PrivacyAlgorithm i_algorithm)
        {
            SetPrivacyAlgorithm(i_algorithm);
            return this;
        }

        /// <summary>
        /// PrivacyAlgorithm set method with algorithm by string.
        /// </summary>
        /// <param name="i_algorithm">DES,AES(case-insensitive)</param>
        public void SetPrivacyAlgorithm(string i_algorithm)
        {
            // Only "DES" and "AES" are known names; "AES128", null and anything else give NOPRIV.
            switch (i_algorithm?.ToUpper())
            {
                case "DES":
                    SetPrivacyAlgorithm(PrivacyAlgorithm.DES);
                    break;
                case "AES":
                    SetPrivacyAlgorithm(PrivacyAlgorithm.AES128);
                    break;
                default:
                    SetPrivacyAlgorithm(PrivacyAlgorithm.NOPRIV);
                    break;
            }
        }

        /// <summary>
        /// PrivacyAlgorithm set method with algorithm by string.
        /// </summary>
        /// <param name="i_algorithm">DES,AES(case-insensitive)</param>
        /// <returns>The self instance.</returns>
        public SnmpV3Parameters WithPrivacyAlgorithm(string i_algorithm)
        {
            SetPrivacyAlgorithm(i_algorithm);
            return this;
        }

        /// <summary>
        /// NOPRIV maps to AES128 only so a valid algorithm is passed; the privacy flag still comes
        /// from SecurityLV. DES and AES128 are cast by number.
        /// </summary>
        internal Constants.PrivacyAlgorithm ToPrivacyAlgorithm()
        {
            return PrivacyAlgorithmInfo == PrivacyAlgorithm.NOPRIV ? 
                Constants.PrivacyAlgorithm.AES128 : (Constants.PrivacyAlgorithm)PrivacyAlgorithmInfo;
        }

        /// <summary>
        /// PrivacyAlgorithm password set method.
        /// </summary>
        /// <param name="i_password">Password for privacy.</param>
        public void SetPrivacyPassword(string i_password)
        {
            PrivacyPassword = i_password;
        }

        /// <summary>
        /// PrivacyAlgorithm password set method.
        /// </summary>
        /// <param name="i_password">Password for privacy.</param>
        /// <returns>The self instance.</returns>
        public SnmpV3Parameters WithPrivacyPassword(string i_password)
        {
            SetPrivacyPassword(i_password);
            return this;
        }

        /// <summary>
        /// ContextName set method.
        /// </summary>
        /// <param name="i_contextname">Contente name.</param>
        [Obsolete("use SetContextName(name) instead.")]
        public void SetContextNames(string i_contextname)
        {
            ContextName = i_contextname;
        }

        /// <summary>
        /// ContextName set method.
        /// </summary>
        /// <param name="i_contextname">Contente name.</param>
        public void SetContextName(string i_contextname)
        {
            ContextName = i_contextname;
        }

        /// <summary>
        /// ContextName set method.
        /// </summary>
        /// <param name="i_contextname">Contente name.</param>
        /// <returns>The self instance.</returns>
        public SnmpV3Parameters WithContextName(string i_contextname)
        {
            SetContextName(i_contextname);
            return this;
        }
    }
}
