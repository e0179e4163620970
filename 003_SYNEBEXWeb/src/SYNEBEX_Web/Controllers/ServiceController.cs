/*
 * Answers callers in the admin or user role with the state of the SYNEBEX-Service scheduled task
 * as a lowercase JSON string. Put acts only on the getstate command and replies "unknown" to any
 * other command. The local GetTaskState searches all task folders and maps a missing task to
 * Unknown.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Win32.TaskScheduler;
using SYNEBEX_Web.Models;
using Newtonsoft.Json;
using System.Threading.Tasks;

namespace SYNEBEX_Web.Controllers
{
    [Route("api/[controller]")]
    [ApiController]
    [Authorize(Roles = "admin,user")]
    public class ServiceController : ControllerBase
    {
        // PUT: api/Service
        [HttpPut]
        public JsonResult Put(Service Serv)
        {
            if (Serv.Command == "getstate")
            {
                string taskName = "SYNEBEX-Service";
                string status = "";

                TaskState taskState = GetTaskState(taskName);

                if (taskState == TaskState.Running)
                {
                    status = "running";
                }
                else if (taskState == TaskState.Disabled)
                {
                    status = "disabled";
                }
                else if (taskState == TaskState.Ready)
                {
                    status = "ready";
                }
                else if (taskState == TaskState.Unknown)
                {
                    status = "unknown";
                }
                else
                {
                    status = "unkown";
                }

                return new JsonResult(status);
            }

            return new JsonResult("unknown");
        }


        /// <summary>
        /// Returns TaskState.Unknown when no task of that name exists in any folder, which Put then
        /// reports as unknown.
        /// </summary>
        static TaskState GetTaskState(string taskName)
        {
            using (TaskService ts = new TaskService())
            {
                Microsoft.Win32.TaskScheduler.Task task = ts.FindTask(taskName, true);
                if (task != null)
                {
                    return task.State;
                }else{
                return TaskState.Unknown;
                }
            }
        }
    }
}
