/*
 * Exposes a loopback-only JSON API that manages per-task SQLite device databases and the
 * SYNEBEX-Service Windows scheduled task. Post reads only the first entry of request.Task.
 * Run-type tasks pass a licence gate, check the command file and the task state, create or select
 * the task's database, store supplied credentials in WS2.ini, sync the LCMDevices table to the
 * request's device list in one transaction, and then start the scheduled task. "Status" reports
 * the task state plus every device row, "Delete" removes the task's database, and Get lists the
 * available .mlc command files. Most replies are also written by LogJson, which writes only when
 * the web .ini turns logging on.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Principal;
using System.Text;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.StaticFiles;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;
using Microsoft.Win32.TaskScheduler;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SyneBex.Core.Licensing;
using SYNEBEX_Web.Models;

namespace SYNEBEX_Web.Controllers
{
    [Route("api/[controller]")]
    [ApiController]
    public class EMCController : ControllerBase
    {

        /// <summary>
        /// Controllers are created per request, so these three values are read from Globals for
        /// each call. SYNEBEXFolder is the base for every database, command file, service .ini and
        /// log path below.
        /// </summary>
        public string SYNEBEXFolder = Globals.JALNOLIOPath();
        /// <summary>
        /// Passed as the second argument to Globals.EncryptS and Globals.DecryptS when credentials
        /// are stored or compared.
        /// </summary>
        public string PL = Globals.PL();
        /// <summary>
        /// When false, both actions answer Unauthorized before doing any other work.
        /// </summary>
        public Boolean APIEnabled = Globals.EMCAPIEnabled(); // Read from Config

        // Log the full JSON request or response body to a separate file, if EMCApiLogging=1 is set in the .ini
        private void LogJson(string direction, string content)
        {
            // Any failure here, such as a locked log file or an unreadable .ini, is swallowed so
            // that logging cannot change the API's reply.
            try
            {
                // The .ini is read again on each call, so a change to EMCApiLogging applies to the
                // next request. It is looked up beside the executable, not in SYNEBEXFolder.
                IniFile miniWS = new IniFile(Path.Combine(AppContext.BaseDirectory, "SYNEBEX_Web.ini"));
                string logEnabled = miniWS.IniReadValue("Settings", "EMCApiLogging");
                // Only the value 1 turns logging on. A missing key or any other value returns
                // without writing.
                if (!string.Equals(logEnabled, "1", StringComparison.OrdinalIgnoreCase)) return;

                string logFolder = Path.Combine(SYNEBEXFolder, "Logs");
                Directory.CreateDirectory(logFolder);
                // One file per day, named EMC_ followed by the local date as yyyy-MM-dd; entries
                // of the same day are appended to it.
                string logPath = Path.Combine(logFolder, "EMC_" + DateTime.Now.ToString("yyyy-MM-dd") + ".log");
                string timestamp = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff");
                string remoteIp = HttpContext.Connection.RemoteIpAddress?.ToString() ?? "unknown";
                // Each entry is a header line with bracketed timestamp, direction and caller IP,
                // then the body, then a blank line separating it from the next entry.
                string entry = $"[{timestamp}] [{direction}] [IP:{remoteIp}]{Environment.NewLine}{content}{Environment.NewLine}{Environment.NewLine}";
                System.IO.File.AppendAllText(logPath, entry, Encoding.UTF8);
            }
            catch { }
        }

        // Serialize a request for the log with every password value masked.
        private static string MaskSecrets(object value)
        {
            // A null request body is logged as the text null.
            if (value == null) return "null";
            JToken token = JToken.FromObject(value);
            // ToList snapshots the properties first, because assigning property.Value while
            // enumerating Descendants would change the tree being walked.
            foreach (JProperty property in ((JContainer)token).Descendants().OfType<JProperty>().ToList())
            {
                // Matches any name containing Pass in any case. UserAuthPass2, SystemManagerPass
                // and PasswordAuthPass are masked, while usernames, IDs and domains stay readable.
                if (property.Name.IndexOf("Pass", StringComparison.OrdinalIgnoreCase) >= 0)
                    property.Value = "***";
            }
            return token.ToString(Formatting.Indented);
        }

        // IniFile.IniWriteValue on every run needlessly rewrites the .ini even when nothing
        // changed (WebUI sends the same credentials on every status poll).
        private static void WriteCredIfChanged(IniFile ini, string key, string value)
        {
            // A null value, meaning the field was not supplied, leaves the stored entry untouched.
            // An empty string does overwrite it.
            if (value == null) return;
            if (value != ini.IniReadValue("Credentials", key))
                ini.IniWriteValue("Credentials", key, value);
        }
        /// <summary>
        /// Follows the same rule as WriteCredIfChanged, but the stored value is decrypted with PL
        /// before the comparison and the new value is encrypted with PL before writing, so plain
        /// text is compared with plain text.
        /// </summary>
        private void WriteEncryptedCredIfChanged(IniFile ini, string key, string value)
        {
            if (value == null) return;
            if (value != Globals.DecryptS(ini.IniReadValue("Credentials", key), PL))
                ini.IniWriteValue("Credentials", key, Globals.EncryptS(value, PL));
        }


        // POST: api/EMC
        [HttpPost]
        public IActionResult Post([FromBody] IncomingRequest request)
        {
            string dbName = Path.Combine(SYNEBEXFolder, "SYNEBEX.db");
            var remoteIp = HttpContext.Connection.RemoteIpAddress?.ToString();

            string cf = "";

            // Only loopback callers get through. A null RemoteIpAddress gives a null string, which
            // fails both comparisons and is refused as well.
            if (remoteIp != "127.0.0.1" && remoteIp != "::1")
            {
                return Unauthorized("Access denied!");
            }

            if (APIEnabled == false)
            {
                return Unauthorized("Access denied!");
            }

            // The request is logged before validation, with every property whose name contains
            // Pass masked.
            LogJson("IN", MaskSecrets(request));

            // Check if request contains any tasks and validate the first task.
            if (request.Task == null || request.Task.Count == 0)
            {
                // A missing or empty Task list gets a plain JSON string rather than the
                // Message/LastRuntime object used by the scheduled-task replies.
                string res = "Error. Invalid call.";
                LogJson("OUT", res);
                return new JsonResult(res);
            }

            // Only the first task is read; any further entries in request.Task are ignored.
            string taskType = request.Task[0].TaskType;
            string taskID = request.Task[0].TaskID;
            cf = request.Task[0].CommandFile;
            Console.WriteLine($"TaskType: {taskType}, TaskID: {taskID}, CommandFile: {cf}");
            // Each task ID has its own database file in SYNEBEXFolder; for example, TaskID A7 uses
            // A7.db. The run, status and delete branches all use this path.
            dbName = Path.Combine(SYNEBEXFolder, taskID + ".db");

            // Rejects task IDs that resolve outside the JALNOLIO folder, for example "..\\x", before
            // any file is created, read or deleted.
            if (!IsInsideFolder(SYNEBEXFolder, dbName))
            {
                string res = "Error. Invalid call.";
                LogJson("OUT", res);
                return new JsonResult(res);
            }

            // DatabaseName in this service .ini is set below to the current task's database file
            // name.
            IniFile miniWS = new IniFile(Path.Combine(SYNEBEXFolder, "SYNEBEX_Service.ini"));

            //*** RUN   ***
            if (taskType == "Normal" || taskType == "Force Check" || taskType == "Reset Errors" || taskType == "Reset Processes")
            {
                string taskName = "SYNEBEX-Service";
                // Read up front so that every reply of this branch, including the errors, can
                // carry the last run time.
                DateTime lastRun = GetTaskLastRunTime(taskName);

                string licenceReplyFrame;
                // The licence gate runs before any file or task check, so an unlicensed install
                // reports the licence error even when the command file is missing. The gate's own
                // reply frame is only logged; the client gets a fixed message.
                if (!WebLicenceGate.AllowsTaskStart(SYNEBEXFolder, out licenceReplyFrame))
                {
                    LogJson("OUT", licenceReplyFrame);
                    return ResultWithLastRuntime("Error. No active License.", lastRun);
                }

                // cf names a file in LCMCommands without its .mlc extension. The containment check
                // rejects names such as ..\x that would leave that folder.
                string commandPath = Path.Combine(SYNEBEXFolder, "LCMCommands", cf + ".mlc");
                if (!IsInsideFolder(Path.Combine(SYNEBEXFolder, "LCMCommands"), commandPath) || !System.IO.File.Exists(commandPath))
                {
                    string res = "Error. CommandFile does not exist.";
                    LogJson("OUT", res);
                    return new JsonResult(res);
                }

                // The run goes ahead only from Ready. Running, Disabled and every other state,
                // including Unknown for a missing task, return an error before the database or
                // credentials are touched.
                TaskState taskState = GetTaskState(taskName);
                if (taskState != TaskState.Ready)
                {
                    string stMsg = taskState == TaskState.Running ? "Error. SYNEBEX service is still running." :
                                   taskState == TaskState.Disabled ? "Error. The SYNEBEX service is disabled." :
                                   "Error. The SYNEBEX service is not installed as a scheduled task.";
                    return ResultWithLastRuntime(stMsg, lastRun);
                }

                // A new task ID gets a copy of SYNEBEX_Empty.db as its database. Without that
                // template, the call fails before any credentials or devices are written.
                if (!System.IO.File.Exists(dbName))
                {
                    string dbSource = Path.Combine(SYNEBEXFolder, "SYNEBEX_Empty.db");
                    if (System.IO.File.Exists(dbSource))
                    {
                        System.IO.File.Copy(dbSource, dbName, true);
                        Console.WriteLine("Copied a new database.");
                        // DatabaseName is written on both paths, so the service settings name this
                        // task's database whether it was just created or already existed.
                        miniWS.IniWriteValue("Settings", "DatabaseName", taskID + ".db");
                    }
                    else
                    {
                        Console.WriteLine("Could not find source DB.");
                        return ResultWithLastRuntime("Error. JALNOLIO DB error.", lastRun);
                    }
                }
                else
                {
                    miniWS.IniWriteValue("Settings", "DatabaseName", taskID + ".db");
                }

                // Only the first Authentication entry is used. Each field maps to a fixed key in
                // the Credentials section of WS2.ini, and the password fields are stored
                // encrypted.
                if (request.Authentication != null && request.Authentication.Count > 0)
                {
                    IniFile miniWS2 = new IniFile(Path.Combine(SYNEBEXFolder, "WS2.ini"));
                    var auth = request.Authentication[0];
                    //Skip the write when the supplied value already matches the (decrypted) stored value.
                    WriteCredIfChanged(miniWS2, "MfpRuiUser", auth.UserAuthUsername);
                    WriteEncryptedCredIfChanged(miniWS2, "MfpRuiPass", auth.UserAuthPass);
                    WriteCredIfChanged(miniWS2, "Username", auth.SystemManagerID);
                    WriteEncryptedCredIfChanged(miniWS2, "Password", auth.SystemManagerPass);
                    WriteEncryptedCredIfChanged(miniWS2, "LBPRuiPass", auth.PasswordAuthPass);
                    WriteCredIfChanged(miniWS2, "LMDomain", auth.DomainAuthDomainame);
                    WriteCredIfChanged(miniWS2, "LMUser", auth.DomainAuthUser);
                    WriteEncryptedCredIfChanged(miniWS2, "LMPass", auth.DomainAuthPass);
                    WriteCredIfChanged(miniWS2, "MfpRuiUser2", auth.UserAuthUsername2);
                    WriteEncryptedCredIfChanged(miniWS2, "MfpRuiPass2", auth.UserAuthPass2);
                    WriteCredIfChanged(miniWS2, "MfpRuiUser3", auth.UserAuthUsername3);
                    WriteEncryptedCredIfChanged(miniWS2, "MfpRuiPass3", auth.UserAuthPass3);
                    WriteCredIfChanged(miniWS2, "Username2", auth.SystemManagerID2);
                    WriteEncryptedCredIfChanged(miniWS2, "Password2", auth.SystemManagerPass2);
                    WriteCredIfChanged(miniWS2, "Username3", auth.SystemManagerID3);
                    WriteEncryptedCredIfChanged(miniWS2, "Password3", auth.SystemManagerPass3);
                    WriteEncryptedCredIfChanged(miniWS2, "LBPRuiPass2", auth.PasswordAuthPass2);
                    WriteEncryptedCredIfChanged(miniWS2, "LBPRuiPass3", auth.PasswordAuthPass3);
                    WriteCredIfChanged(miniWS2, "LMUser2", auth.DomainAuthUser2);
                    WriteEncryptedCredIfChanged(miniWS2, "LMPass2", auth.DomainAuthPass2);
                    WriteCredIfChanged(miniWS2, "LMUser3", auth.DomainAuthUser3);
                    WriteEncryptedCredIfChanged(miniWS2, "LMPass3", auth.DomainAuthPass3);
                }

                string connectionString = "NoWCHAR = true; Data Source = " + dbName;
                using (SQLiteConnection connection = new SQLiteConnection(connectionString))
                {
                    connection.Open();
                    // All deletes, updates and inserts share one transaction. A failure in any
                    // statement rolls back the whole sync, and the scheduled task is not started.
                    using (SQLiteTransaction transaction = connection.BeginTransaction())
                    {
                        try
                        {
                            // Schritt 1: Hole alle CommonNames aus der Datenbank
                            HashSet<string> dbCommonNames = new HashSet<string>();
                            // Collects the names already stored. This set drives both the delete
                            // pass and the choice between UPDATE and INSERT for each device.
                            string selectQuery = "SELECT CommonName FROM LCMDevices";
                            using (SQLiteCommand selectCommand = new SQLiteCommand(selectQuery, connection))
                            using (SQLiteDataReader reader = selectCommand.ExecuteReader())
                            {
                                while (reader.Read())
                                {
                                    dbCommonNames.Add(reader.GetString(0));
                                }
                            }

                            // Schritt 2: CommonNames aus dem Request
                            HashSet<string> requestCommonNames = new HashSet<string>(
                                request.Devices.Select(d => CleanUp(d.CommonName)));

                            // Schritt 3: Lösche CommonName-Einträge die nicht im Request sind
                            foreach (string dbCommonName in dbCommonNames)
                            {
                                // Stored names are compared as they are against request names
                                // after CleanUp. A stored row is deleted unless some device's
                                // cleaned CommonName equals it exactly.
                                if (!requestCommonNames.Contains(dbCommonName))
                                {
                                    string deleteQuery = "DELETE FROM LCMDevices WHERE CommonName = @CommonName";
                                    using (SQLiteCommand deleteCommand = new SQLiteCommand(deleteQuery, connection))
                                    {
                                        deleteCommand.Parameters.AddWithValue("@CommonName", dbCommonName);
                                        deleteCommand.ExecuteNonQuery();
                                    }
                                }
                            }

                            // Example: with stored names A and B and request devices B and C, A is
                            // deleted above, B is updated and C is inserted.
                            foreach (var device in request.Devices)
                            {
                                // Prüfen, ob der CommonName bereits existiert
                                if (dbCommonNames.Contains(CleanUp(device.CommonName)))
                                {
                                    // Wenn der CommonName existiert, führe ein UPDATE durch
                                    string updateQuery = $@"
                                    UPDATE LCMDevices 
                                    SET HostName = @HostName, SerialNumber = @SerialNumber, CommandFile = @CommandFile, Auto = @Auto 
                                    WHERE CommonName = @CommonName";
                                    using (SQLiteCommand updateCommand = new SQLiteCommand(updateQuery, connection))
                                    {
                                        updateCommand.Parameters.AddWithValue("@HostName", CleanUp(device.HostName));
                                        updateCommand.Parameters.AddWithValue("@SerialNumber", CleanUp(device.SerialNumber));
                                        // Every device gets the task's command file, cleaned like
                                        // the device fields, rather than a value of its own.
                                        updateCommand.Parameters.AddWithValue("@CommandFile", CleanUp(cf));
                                        updateCommand.Parameters.AddWithValue("@Auto", true);
                                        updateCommand.Parameters.AddWithValue("@CommonName", CleanUp(device.CommonName));
                                        updateCommand.ExecuteNonQuery();

                                    }

                                    string dateLastContact;
                                    DateTime dateNow = DateTime.Now;
                                    // LastContact becomes one day before today, formatted
                                    // yyyy-MM-dd, for the Force Check and Reset Processes updates
                                    // below.
                                    dateNow = dateNow.AddDays(-1);
                                    dateLastContact = dateNow.ToString("yyyy-MM-dd");

                                    // These maintenance updates sit inside the per-device loop and
                                    // are not filtered by device. They run once for each device
                                    // that already existed, and not at all when every request
                                    // device is new.
                                    if (taskType == "Force Check")
                                    {
                                        // Affects every row whose Status is 1 to 4.
                                        string updateLC = "UPDATE LCMDevices SET LastContact = @LastContact " +
                                            "WHERE Status>0 AND Status<5";
                                        using (SQLiteCommand updateCommand = new SQLiteCommand(updateLC, connection))
                                        {
                                            updateCommand.Parameters.AddWithValue("@LastContact", dateLastContact);
                                            updateCommand.ExecuteNonQuery();
                                        }
                                    }

                                    if (taskType == "Reset Errors")
                                    {
                                        // Rows in Status 6 or 8 with ActualCommandNo above 0 are
                                        // set to Status 5, with both error counters cleared.
                                        string updateCo = "UPDATE LCMDevices SET ErrorCounter=0,LMErrorCounter=0,CommandStatus='Error. Reset.', " +
                                        "Status=5 WHERE (Status=6 OR Status=8) AND ActualCommandNo>0";
                                        using (SQLiteCommand updateCommand = new SQLiteCommand(updateCo, connection))
                                        {
                                            updateCommand.ExecuteNonQuery();
                                        }
                                    }

                                    if (taskType == "Reset Processes")
                                    {
                                        // Every row with Status above 0 goes back to Status 0,
                                        // with its command, error and certificate-check fields
                                        // cleared and LastContact set to yesterday.
                                        string updateProcesses = "UPDATE LCMDevices SET ActualCommand='',CommandStatus='',WorkingOn='',CommandHandle=0,ErrorTime=null, " +
                                        "ErrorCounter=0,LMErrorCounter=0,Status=0,ActualCommandNo=0,LastSSLCertCheck=null,Last802CertCheck=null, " +
                                        "LastContact = @LastContact WHERE Status > 0";
                                        using (SQLiteCommand updateCommand = new SQLiteCommand(updateProcesses, connection))
                                        {
                                            updateCommand.Parameters.AddWithValue("@LastContact", dateLastContact);
                                            updateCommand.ExecuteNonQuery();
                                        }
                                    }
                                }
                                else
                                {
                                    // Wenn der CommonName nicht existiert, führe ein INSERT durch
                                    string insertQuery = $@"
                                    INSERT INTO LCMDevices (DeviceID, HostName, CommonName, SerialNumber, CommandFile, Auto)
                                    VALUES (NULL, @HostName, @CommonName, @SerialNumber, @CommandFile, @Auto)";
                                    using (SQLiteCommand insertCommand = new SQLiteCommand(insertQuery, connection))
                                    {
                                        insertCommand.Parameters.AddWithValue("@HostName", CleanUp(device.HostName));
                                        insertCommand.Parameters.AddWithValue("@CommonName", CleanUp(device.CommonName));
                                        insertCommand.Parameters.AddWithValue("@SerialNumber", CleanUp(device.SerialNumber));
                                        insertCommand.Parameters.AddWithValue("@CommandFile", CleanUp(cf));
                                        insertCommand.Parameters.AddWithValue("@Auto", true);
                                        insertCommand.ExecuteNonQuery();
                                    }
                                }
                            }
                            transaction.Commit();

                            // The task is started only after the commit, so the committed device
                            // list is in place first. The reply still carries the run time read
                            // before the start.
                            StartTask(taskName);
                            return ResultWithLastRuntime("OK. Task started.", lastRun);
                        }
                        catch (Exception ex)
                        {
                            // On any failure the transaction is rolled back, and the exception
                            // message is returned inside the Message field.
                            transaction.Rollback();
                            return ResultWithLastRuntime("Error. Message: " + ex.Message, lastRun);
                        }
                    }
                }
            }

            //*** Status   ***
            if (taskType == "Status")
            {
                String status;


                string taskName = "SYNEBEX-Service";
                // The task state and last run time are read before the database check, so the
                // error reply for an unknown task ID still carries LastRuntime.
                TaskState taskState = GetTaskState(taskName);
                DateTime lastRun = GetTaskLastRunTime(taskName);

                // States map to lowercase strings; any state other than the four listed gives an
                // empty string.
                if (taskState == TaskState.Ready)
                {
                    status = "ready";
                }
                else if (taskState == TaskState.Running)
                {
                    status = "running";
                }
                else if (taskState == TaskState.Disabled)
                {
                    status = "disabled";
                }
                else if (taskState == TaskState.Unknown)
                {
                    status = "unknown";
                }
                else
                {
                    status = "";
                }

                if (!System.IO.File.Exists(dbName))
                {
                    return ResultWithLastRuntime("Error. Task ID not found.", lastRun);
                }

                // ifnull turns missing values into empty strings so the JSON holds text rather
                // than null. substr keeps the first ten characters of each certificate date, and
                // LastContact is reformatted to minutes.
                string sqlRequest = $@"select Status, DeviceId, ifnull(HostName,'') as HostName, CommonName, ifnull(SerialNumber,'') as SerialNumber, ifnull(commandfile,'') as CommandFile, Auto,
                        substr(ifnull(CertDateTLS,''),1,10) as CertDateTLS, ifnull(CertNameTLS,'') as CertNameTLS,
                        substr(ifnull(CertDate802,''),1,10) as CertDate802, ifnull(CertName802,'') as CertName802,
                        ifnull(strftime('%Y-%m-%d %H:%M', LastContact),'') as LastContact,
                        ifnull(ActualCommand,'') as ActualCommand, ifnull(CommandStatus,'') as CommandStatus from LCMDevices";

                DataTable dataTable = new DataTable();
                string connectionString = "NoWCHAR = true; Data Source = " + dbName;
                using (SQLiteConnection connection = new SQLiteConnection(connectionString))
                {
                    connection.Open();
                    using (SQLiteCommand command = new SQLiteCommand(sqlRequest, connection))
                    using (SQLiteDataReader reader = command.ExecuteReader())
                    {
                        dataTable.Load(reader);
                        reader.Close();
                        connection.Close();
                    }
                }

                // The DataTable serializes to an array with one object per row, keyed by column
                // name. Parsing it back into a JArray lets it be embedded as the Devices node.
                JArray json = JArray.Parse(JsonConvert.SerializeObject(dataTable));

                JObject response = new JObject
                {
                    ["Task"] = new JObject
                    {
                        ["TaskID"] = taskID,
                        ["Status"] = status,
                        ["LastRuntime"] = lastRun == DateTime.MinValue ? null : lastRun.ToString("yyyy-MM-dd HH:mm:ss")
                    },
                    ["Devices"] = json
                };
                // The reply is logged as text, and then the same JObject is returned as the
                // response body.
                var statusJson = response.ToString(Formatting.Indented);
                LogJson("OUT", statusJson);
                return new JsonResult(response);
            }

            //*** Delete ***
            if (taskType == "Delete")
            {
                // A missing database file still yields OK, so deleting the same task ID twice
                // gives the same reply.
                if (System.IO.File.Exists(dbName))
                {
                    try
                    {
                        System.IO.File.Delete(dbName);
                        string res = "OK. Task DB deleted.";
                        LogJson("OUT", res);
                        return new JsonResult(res);
                    }
                    catch (Exception ex)
                    {
                        string res = "Error. Task DB could not be deleted: " + ex.Message;
                        LogJson("OUT", res);
                        return new JsonResult(res);
                    }
                }
                else
                {
                    string res = "OK. Task DB deleted.";
                    LogJson("OUT", res);
                    return new JsonResult(res);
                }
            }
            else
            {
                // The run and Status branches always return before this point, so any task type
                // other than Delete ends here.
                string res = "Error. Unknown Command.";
                LogJson("OUT", res);
                return new JsonResult(res);
            }
        }



        // GET: api/EMC
        [HttpGet]
        public IActionResult Get()
        {
            var remoteIp = HttpContext.Connection.RemoteIpAddress?.ToString();

            // Same loopback and enabled checks as in Post.
            if (remoteIp != "127.0.0.1" && remoteIp != "::1")
            {
                return Unauthorized("Access denied!");
            }

            if (APIEnabled == false)
            {
                return Unauthorized("Access denied!");
            }

            //List all .mlc command files from the LCMCommands folder
            string[] files = Directory.GetFiles(Path.Combine(SYNEBEXFolder, "LCMCommands"), "*.mlc");
            // Builds a comma-separated list of names without their extension; for example, A.mlc
            // and B.mlc give "A,B", and an empty folder gives an empty string. The result is a
            // single JSON string, not an array.
            string jsonResult = "";
            foreach (string file in files)
            {
                string fileNameOnly = Path.GetFileName(file);
                //Remove the ".mlc" extension.
                fileNameOnly = fileNameOnly.Substring(0, fileNameOnly.Length - 4);
                jsonResult += fileNameOnly + ",";
            }
            //Remove the last comma.
            jsonResult = jsonResult.Trim(',');
            LogJson("OUT-GET", jsonResult);
            return new JsonResult(jsonResult);
        }


        /// <summary>
        /// Compares the name case-insensitively against every running process and returns true on
        /// the first match.
        /// </summary>
        static bool IsProcessRunning(string processName)
        {
            Process[] processlist = Process.GetProcesses();

            foreach (Process p in processlist)
            {
                if (p.ProcessName.Equals(processName, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Start failures are written to the console and not rethrown, so callers get no signal
        /// that the start failed.
        /// </summary>
        static void StartExternalProgram(string programPath, string arguments)
        {
            try
            {
                Process.Start(programPath, arguments);
            }
            catch (Exception e)
            {
                Console.WriteLine("Fehler beim Starten des externen Programms: " + e.Message);
            }
        }

        /// <summary>
        /// FindTask with true searches all task folders. A task that cannot be found is reported as
        /// TaskState.Unknown.
        /// </summary>
        static TaskState GetTaskState(string taskName)
        {
            using (TaskService ts = new TaskService())
            {
                Microsoft.Win32.TaskScheduler.Task task = ts.FindTask(taskName, true);
                if (task != null)
                {
                    return task.State;
                }
                else
                {
                    return TaskState.Unknown;
                }
            }
        }

        /// <summary>
        /// Looks the task up by path with GetTask, not with the folder search used by GetTaskState.
        /// If the task is not found, it only writes a console message, so a missing task raises no
        /// error here.
        /// </summary>
        static void StartTask(string taskName)
        {
            using (TaskService taskService = new TaskService())
            {
                Microsoft.Win32.TaskScheduler.Task task = taskService.GetTask(taskName);

                if (task != null)
                {
                    task.Run();
                }
                else
                {
                    Console.WriteLine("Der geplante Task '" + taskName + "' wurde nicht gefunden.");
                }
            }
        }

        /// <summary>
        /// DateTime.MinValue stands for "no such task"; ResultWithLastRuntime and the Status reply
        /// turn it into a JSON null.
        /// </summary>
        static DateTime GetTaskLastRunTime(string taskName)
        {
            using (TaskService ts = new TaskService())
            {
                Microsoft.Win32.TaskScheduler.Task task = ts.FindTask(taskName, true);
                return task != null ? task.LastRunTime : DateTime.MinValue;
            }
        }

        /// <summary>
        /// Gives the run and error replies the common shape {Message, LastRuntime}, with
        /// LastRuntime as yyyy-MM-dd HH:mm:ss text or null, and logs the reply before returning it.
        /// </summary>
        private IActionResult ResultWithLastRuntime(string message, DateTime lastRuntime)
        {
            var response = new JObject
            {
                ["Message"] = message,
                ["LastRuntime"] = lastRuntime == DateTime.MinValue ? null : lastRuntime.ToString("yyyy-MM-dd HH:mm:ss")
            };
            LogJson("OUT", response.ToString(Formatting.Indented));
            return new JsonResult(response);
        }

        /// <summary>
        /// Resolves both paths with GetFullPath and requires the target to start with the base
        /// folder plus a trailing separator, compared case-insensitively. Example: base C:\J
        /// becomes C:\J\, so C:\J\A.db passes, while C:\J\..\A.db (which resolves to C:\A.db) and
        /// C:\J2\A.db fail. Malformed paths that make GetFullPath throw ArgumentException count as
        /// outside.
        /// </summary>
        private static bool IsInsideFolder(string baseFolder, string path)
        {
            try
            {
                // An empty base folder is treated as the current directory.
                string basePath = Path.GetFullPath(string.IsNullOrEmpty(baseFolder) ? "." : baseFolder)
                    .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
                return Path.GetFullPath(path).StartsWith(basePath, StringComparison.OrdinalIgnoreCase);
            }
            catch (ArgumentException)
            {
                return false;
            }
        }

        /// <summary>
        /// Keeps only ASCII letters, digits and the characters . - + _, then trims leading and
        /// trailing hyphens. Example: " PRN-01 #A-" becomes PRN-01A- and then PRN-01A. It is
        /// applied to every device field written to LCMDevices and to the request names compared in
        /// the delete pass.
        /// </summary>
        private static string CleanUp(string input)
        {
            StringBuilder sb = new StringBuilder();

            foreach (char c in input)
            {
                if ((c >= 'a' && c <= 'z') || (c >= 'A' && c <= 'Z') || (c >= '0' && c <= '9') || c == '.' || c == '-' || c == '+' || c == '_')
                {
                    sb.Append(c);
                }
            }

            string output = sb.ToString().Trim('-');
            return output;
        }
    }
}
