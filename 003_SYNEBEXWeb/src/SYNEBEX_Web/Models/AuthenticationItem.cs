/*
 * Request data for device authentication: user, system-manager, password-only and domain
 * credentials. Each comes in three numbered slots, and the unsuffixed name is the first slot.
 */
namespace SYNEBEX_Web.Models
{
    public class AuthenticationItem
    {
        public string UserAuthUsername { get; set; }
        public string UserAuthPass { get; set; }
        public string UserAuthUsername2 { get; set; }
        public string UserAuthPass2 { get; set; }
        public string UserAuthUsername3 { get; set; }
        public string UserAuthPass3 { get; set; }
        public string SystemManagerID { get; set; }
        public string SystemManagerPass { get; set; }
        public string SystemManagerID2 { get; set; }
        public string SystemManagerPass2 { get; set; }
        public string SystemManagerID3 { get; set; }
        public string SystemManagerPass3 { get; set; }
        /// <summary>
        /// Password-only login has three passwords and no user name.
        /// </summary>
        public string PasswordAuthPass { get; set; }
        public string PasswordAuthPass2 { get; set; }
        public string PasswordAuthPass3 { get; set; }
        /// <summary>
        /// There is a single domain name, while the domain user and password pairs come in three
        /// slots.
        /// </summary>
        public string DomainAuthDomainame { get; set; }
        public string DomainAuthUser { get; set; }
        public string DomainAuthPass { get; set; }
        public string DomainAuthUser2 { get; set; }
        public string DomainAuthPass2 { get; set; }
        public string DomainAuthUser3 { get; set; }
        public string DomainAuthPass3 { get; set; }
    }
}
