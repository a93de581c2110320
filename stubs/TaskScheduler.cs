// Stand-in for Windows Task Scheduler (the TaskScheduler package) where there is none.
// Like Windows, it keeps one file a task, here in a Tasks folder of the current folder.
using System;
using System.Collections.Generic;
using System.IO;

namespace Microsoft.Win32.TaskScheduler
{
    public enum TaskRunLevel
    {
        Highest
    }

    public enum TaskLogonType
    {
        ServiceAccount
    }

    public class Task
    {
    }

    public class TaskService : IDisposable
    {
        public TaskFolder RootFolder { get; } = new TaskFolder();

        /// <summary>
        /// searchAllFolders is ignored here. The lookup only checks for a file named after the task
        /// in the Tasks folder, while the library asks the Windows Task Scheduler service.
        /// </summary>
        public Task FindTask(string name, bool searchAllFolders)
        {
            return File.Exists(TaskFolder.TaskFile(name)) ? new Task() : null;
        }

        public TaskDefinition NewTask()
        {
            return new TaskDefinition();
        }

        public void Dispose()
        {
        }
    }

    public class TaskFolder
    {
        internal static string TaskFile(string name)
        {
            return Path.Combine("Tasks", name);
        }

        public void DeleteTask(string name, bool exceptionOnNotExists)
        {
            string taskFile = TaskFile(name);
            if (File.Exists(taskFile))
            {
                File.Delete(taskFile);
            }
            else if (exceptionOnNotExists)
            {
                throw new FileNotFoundException("The task does not exist.", name);
            }
        }

        /// <summary>
        /// Writes the definition as text lines to Tasks/name and replaces any earlier file. The
        /// library instead registers the task with the service and returns the registered Task.
        /// </summary>
        public void RegisterTaskDefinition(string name, TaskDefinition definition)
        {
            Directory.CreateDirectory("Tasks");
            using (StreamWriter writer = new StreamWriter(TaskFile(name)))
            {
                writer.WriteLine("Description: " + definition.RegistrationInfo.Description);
                writer.WriteLine("UserId: " + definition.Principal.UserId);
                writer.WriteLine("LogonType: " + definition.Principal.LogonType);
                writer.WriteLine("RunLevel: " + definition.Principal.RunLevel);
                foreach (DailyTrigger trigger in definition.Triggers)
                {
                    writer.WriteLine("Trigger: daily, every " + trigger.DaysInterval + " day(s), from " + trigger.StartBoundary.ToString("s"));
                }
                foreach (ExecAction action in definition.Actions)
                {
                    writer.WriteLine("Action: " + action.Path + " " + action.Arguments);
                }
            }
        }
    }

    public class TaskDefinition
    {
        public RegistrationInfo RegistrationInfo { get; } = new RegistrationInfo();

        public Principal Principal { get; } = new Principal();

        public List<DailyTrigger> Triggers { get; } = new List<DailyTrigger>();

        public List<ExecAction> Actions { get; } = new List<ExecAction>();
    }

    public class RegistrationInfo
    {
        public string Description { get; set; }
    }

    public class Principal
    {
        public TaskRunLevel RunLevel { get; set; }

        public TaskLogonType LogonType { get; set; }

        public string UserId { get; set; }
    }

    public class DailyTrigger
    {
        public short DaysInterval { get; set; }

        public DateTime StartBoundary { get; set; }
    }

    public class ExecAction
    {
        public string Path { get; set; }

        public string Arguments { get; set; }
    }
}
