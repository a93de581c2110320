/*
 * Installs or refreshes a daily scheduled task that keeps a PowerShell update script current. Main
 * reads the ENVIRONMENT variable and clears it at process and machine level. When the variable is
 * null or empty it falls back to prod, then hands off to CreateTaskScheduler. That method removes
 * any task with the same name, installs the script through DownloadFile, then registers a new task
 * that runs the script as SYSTEM.
 */
using Microsoft.Win32.TaskScheduler;
using System;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Http;

namespace GalraNo.Mobile.D2d.AutoUpdate
{
    /// <summary>
    /// prod.ToString() yields "prod", used as the fallback here and compared against in the URL
    /// build.
    /// </summary>
    public enum EnumEnvironmentType
    {
        prod = 0,
        stage = 1,
    }       

    internal class Program
    {
        static void Main(string[] args)
        {
            // Applies to WebClient, which performs the download through ServicePointManager.
            System.Net.ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12; // .NET Framework 4.6 above

            string powerShellPath = HelperConstant.POWERSHELL_PATH;
            string FileName = HelperConstant.FILE_NAME;

            SetEnviornmrntVariable(out string enviironment);
            // The value is already captured, so clearing it here does not affect this run; writing
            // at machine level needs administrator rights.
            RemoveEnviornmrntVariable();
            switch (string.IsNullOrEmpty(enviironment))
            {
                case false:
                    CreateTaskScheduler(HelperConstant.TASK_NAME, powerShellPath, FileName, enviironment);
                    break;
                // Reached when ENVIRONMENT is null or empty, so the task is installed for prod.
                default:
                    if (string.IsNullOrEmpty(enviironment))
                    {
                        Console.WriteLine("environment: " + enviironment + " is null, So now setting the default environment=" + EnumEnvironmentType.prod.ToString());
                        enviironment = EnumEnvironmentType.prod.ToString();
                        CreateTaskScheduler(HelperConstant.TASK_NAME, powerShellPath, FileName, enviironment);
                    }
                    break;
            }
        }

        private static void SetEnviornmrntVariable(out string enviironment)
        {
            enviironment = Environment.GetEnvironmentVariable("ENVIRONMENT");
            Console.WriteLine("ENVIRONMENT: " + enviironment);
        }

        private static void RemoveEnviornmrntVariable()
        {
            Environment.SetEnvironmentVariable("ENVIRONMENT", "", EnvironmentVariableTarget.Process);
            Environment.SetEnvironmentVariable("ENVIRONMENT", "", EnvironmentVariableTarget.Machine);
            Console.WriteLine("ENVIRONMENT Environment Variable is deleted");
        }

        private static void CreateTaskScheduler(string taskName, string powerShellPath, string FileName, string environment = "dev-patch")
        {         

            using (TaskService ts = new TaskService())
            {
                // Searches subfolders as well; a found task is replaced so registration below does
                // not clash with the old definition.
                Task existingTask = ts.FindTask(taskName, true);
                if (existingTask == null)
                {
                    Console.WriteLine("The scheduled task does not exist.");
                }
                else
                {
                    ts.RootFolder.DeleteTask(taskName, true);
                    Console.WriteLine("The scheduled task has been deleted.");
                }

                DownloadFile downloadFile = new DownloadFile();
                // Downloads and installs the script before the task that runs it is registered.
                downloadFile.DownloadFileFromS3(powerShellPath, FileName, environment);

                TaskDefinition td = ts.NewTask();
                td.RegistrationInfo.Description = HelperConstant.TASK_DESCRIPTION;
                td.Principal.RunLevel = TaskRunLevel.Highest;
                td.Principal.LogonType = TaskLogonType.ServiceAccount;
                td.Principal.UserId = "SYSTEM"; //The GALRANOD2D user might already be defined in the environment variables for Windows, therefore we changed it to the system user..

                // Define the trigger to run the task daily
                DailyTrigger dailyTrigger = new DailyTrigger
                {
                    DaysInterval = 1, // Run every day
                    StartBoundary = DateTime.Today.AddHours(24) // Start at midnight
                };
                td.Triggers.Add(dailyTrigger);

                ExecAction execAction = new ExecAction
                {
                    Path = "PowerShell.exe",
                    Arguments = Path.Combine(powerShellPath, FileName + ".ps1")
                };

                td.Actions.Add(execAction);

                // Registers in the root folder under TASK_NAME, matching the folder the earlier
                // deletion used.
                ts.RootFolder.RegisterTaskDefinition(taskName, td);
            }
        }
    }
}
