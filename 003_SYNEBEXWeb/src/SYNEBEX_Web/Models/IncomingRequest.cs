/*
 * Request body that groups task, authentication and device lists, each read from a JSON array.
 */
using System.Collections.Generic;

namespace SYNEBEX_Web.Models
{
    public class IncomingRequest
    {
        public List<TaskItem> Task { get; set; }
        public List<AuthenticationItem> Authentication { get; set; }
        public List<Device> Devices { get; set; }
    }
}
