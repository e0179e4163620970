/*
 * Model wrapping a single command string.
 */
namespace SYNEBEX_Web.Models
{
    public class Service
    {
        public string Command { get; set; }
    }
}
