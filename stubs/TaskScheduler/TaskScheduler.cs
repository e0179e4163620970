// Stand-in for the Windows Task Scheduler (package TaskScheduler, Windows-only COM), with the
// members the project calls. Its tasks come from TaskScheduler.ini in the installation folder
// (the program's folder or the one above it): [Tasks] <task name>=<command line>. Run starts the
// command there (a .exe with mono); State is Running while that process lives, else Ready; an
// unknown task is not found.
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace Microsoft.Win32.TaskScheduler
{
    public enum TaskState { Unknown = 0, Disabled = 1, Ready = 3, Running = 4 }

    public sealed class TaskService : IDisposable
    {
        public Task FindTask(string name, bool searchAllFolders = true)
        {
            return GetTask(name);
        }

        public Task GetTask(string taskPath)
        {
            string name = taskPath.TrimStart('\\');
            foreach (string folder in new[] { AppContext.BaseDirectory, Path.Combine(AppContext.BaseDirectory, "..") })
            {
                string settings = Path.Combine(folder, "TaskScheduler.ini");
                if (!File.Exists(settings)) continue;
                foreach (string line in File.ReadAllLines(settings))
                {
                    int eq = line.IndexOf('=');
                    if (eq > 0 && string.Equals(line.Substring(0, eq).Trim(), name, StringComparison.OrdinalIgnoreCase))
                        return new Task(name, line.Substring(eq + 1).Trim(), Path.GetFullPath(folder));
                }
            }
            return null;
        }

        public void Dispose() { }
    }

    public sealed class Task
    {
        readonly string _commandLine;
        readonly string _folder;

        internal Task(string name, string commandLine, string folder)
        {
            Name = name;
            _commandLine = commandLine;
            _folder = folder;
        }

        public string Name { get; }

        // The started process's id is kept beside the settings, so every program sees the same run.
        string PidFile => Path.Combine(_folder, "TaskScheduler." + Name + ".pid");

        public TaskState State
        {
            get
            {
                if (!File.Exists(PidFile)) return TaskState.Ready;
                try
                {
                    return Process.GetProcessById(int.Parse(File.ReadAllText(PidFile).Trim())).HasExited ? TaskState.Ready : TaskState.Running;
                }
                catch (ArgumentException)
                {
                    return TaskState.Ready;
                }
            }
        }

        public DateTime LastRunTime => File.Exists(PidFile) ? File.GetLastWriteTime(PidFile) : DateTime.MinValue;

        public RunningTask Run(params string[] parameters)
        {
            string command = _commandLine.Trim();
            string program = command.StartsWith("\"") ? command.Substring(1, command.IndexOf('"', 1) - 1) : command.Split(' ')[0];
            string arguments = command.Substring(command.StartsWith("\"") ? program.Length + 2 : program.Length).Trim();
            var start = new ProcessStartInfo(program, arguments) { WorkingDirectory = _folder, UseShellExecute = false };
            if (program.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
            {
                start.FileName = "mono";
                start.Arguments = "\"" + Path.Combine(_folder, program) + "\" " + arguments;
            }
            Process process = Process.Start(start);
            File.WriteAllText(PidFile, process.Id.ToString());
            return new RunningTask();
        }
    }

    public sealed class RunningTask { }
}
