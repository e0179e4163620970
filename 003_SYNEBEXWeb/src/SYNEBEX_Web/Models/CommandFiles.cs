/*
 * Model holding one command file name; the property has no setter.
 */
namespace SYNEBEX_Web.Models
{
    public class CommandFiles
    {
        public string CommandFileName { get; }
    }
}
