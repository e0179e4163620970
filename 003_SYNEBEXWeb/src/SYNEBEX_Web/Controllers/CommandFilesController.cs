/*
 * Lists the LCM command files to callers in the admin or user role. A GET reads the *.mlc files in
 * the LCMCommands subfolder of the JALNOLIO folder and returns their names, without extension, as
 * one comma-separated JSON string.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Configuration;
using System;
using System.IO;
using System.Linq;
using static Microsoft.AspNetCore.Http.StatusCodes;

namespace SYNEBEX_Web.Controllers
{
    [Route("api/[controller]")]
    [ApiController]
    [Authorize(Roles = "admin,user")]
    public class CommandFilesController : ControllerBase
    {
        /// <summary>
        /// Set for each controller instance from Globals.JALNOLIOPath, so it is the configured
        /// folder, or the parent of the current directory when the setting is empty.
        /// </summary>
        public string SYNEBEXFolder = SYNEBEX_Web.Globals.JALNOLIOPath();

        [HttpGet]
        public JsonResult Get()
        {
            // Get list of LCM Command Files from Folder
            string[] Files = Directory.GetFiles(Path.Combine(SYNEBEXFolder, "LCMCommands"), "*.mlc");

            string FileNames = "";

            foreach (var File in Files)
            {
                string FileName = Path.GetFileName(File);
                // Drops the last four characters, which is the ".mlc" extension, so "Switch1.mlc"
                // becomes "Switch1".
                FileName = FileName.Substring(0, FileName.Length - 4);
                FileNames = FileNames + FileName + ",";
            }
            // Removes the trailing comma, so files a.mlc and b.mlc give "a,b", and an empty folder
            // gives an empty string.
            FileNames = FileNames.Trim(',');

            return new JsonResult(FileNames);
        }
    }
}
