/*
 * Names one task by type and ID, together with its command file.
 */
namespace SYNEBEX_Web.Models
{
    public class TaskItem
    {
        public string TaskType { get; set; }
        public string TaskID { get; set; }
        public string CommandFile { get; set; }
    }
}
