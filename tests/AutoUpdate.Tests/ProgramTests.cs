/*
 * Runs the updater's entry point in-process and checks what it leaves on disk and in the stub
 * scheduler's Tasks folder. RunMain sets ENVIRONMENT, captures console output and invokes Main
 * through reflection. The tests then compare the placed files with the bucket copies kept under
 * the stubs s3 tree, and read the stub's task file line by line.
 */
using System;
using System.IO;
using System.Net;
using System.Reflection;
using System.Runtime.CompilerServices;
using Xunit;

namespace GalraNo.Mobile.D2d.AutoUpdate.Tests
{
    public class ProgramTests
    {
        public ProgramTests()
        {
            // xUnit creates a new instance for each test, so each test starts in its own empty
            // random folder and the relative Tasks folder begins empty.
            Directory.SetCurrentDirectory(Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName);
        }

        private static string RunMain(string environment)
        {
            Environment.SetEnvironmentVariable("ENVIRONMENT", environment);
            TextWriter console = Console.Out;
            StringWriter output = new StringWriter();
            Console.SetOut(output);
            try
            {
                // Main gets an empty argument array. An exception it throws reaches the caller
                // wrapped in TargetInvocationException, and the finally block still restores the
                // console.
                typeof(DownloadFile).Assembly.EntryPoint.Invoke(null, new object[] { new string[0] });
            }
            finally
            {
                Console.SetOut(console);
            }
            return output.ToString();
        }

        /// <summary>
        /// CallerFilePath supplies this source file's path at compile time, so the expected script
        /// is found two folders up under stubs/s3/host/PowerShell, whatever the working folder is.
        /// </summary>
        private static string BucketScript(string host, [CallerFilePath] string testFile = "")
        {
            return File.ReadAllText(Path.Combine(Path.GetDirectoryName(testFile), "..", "..", "stubs", "s3", host, "PowerShell", "PowerShellAutoUpdateScript.ps1"));
        }

        private static string Placed(string fileName)
        {
            return File.ReadAllText(Path.Combine(HelperConstant.POWERSHELL_PATH, fileName));
        }

        [Fact]
        public void StageRunPlacesTheStageScriptAndRegistersTheDailyTask()
        {
            RunMain("stage");

            Assert.Equal("stage", Placed("environment.txt"));
            Assert.Equal(BucketScript("d2d-package-stage.downloads.example"), Placed(HelperConstant.FILE_NAME + ".ps1"));
            Assert.False(Directory.Exists(Path.Combine(HelperConstant.POWERSHELL_PATH, HelperConstant.TEMP_FOLDER)));
            Assert.True(string.IsNullOrEmpty(Environment.GetEnvironmentVariable("ENVIRONMENT")));
            string task = File.ReadAllText(Path.Combine("Tasks", HelperConstant.TASK_NAME));
            Assert.Contains("Description: " + HelperConstant.TASK_DESCRIPTION, task);
            Assert.Contains("UserId: SYSTEM", task);
            Assert.Contains("LogonType: ServiceAccount", task);
            Assert.Contains("RunLevel: Highest", task);
            // The stub writes StartBoundary in sortable "s" form, so this expects the trigger to
            // start at midnight tomorrow.
            Assert.Contains("Trigger: daily, every 1 day(s), from " + DateTime.Today.AddDays(1).ToString("s"), task);
            Assert.Contains("Action: PowerShell.exe " + Path.Combine(HelperConstant.POWERSHELL_PATH, HelperConstant.FILE_NAME + ".ps1"), task);
        }

        [Fact]
        public void EmptyEnvironmentRunsProdAndASecondRunReplacesTheTaskAndScript()
        {
            // In a fresh folder the first run finds no task. The lines after it plant an outdated
            // script and a leftover temp download, so the second run has to delete the task and
            // replace the script.
            Assert.Contains("The scheduled task does not exist.", RunMain(""));
            File.WriteAllText(Path.Combine(HelperConstant.POWERSHELL_PATH, HelperConstant.FILE_NAME + ".ps1"), "old script");
            string leftOver = Directory.CreateDirectory(Path.Combine(HelperConstant.POWERSHELL_PATH, HelperConstant.TEMP_FOLDER, "PowerShell")).FullName;
            File.WriteAllText(Path.Combine(leftOver, "PowerShellAutoUpdateScript.ps1"), "left over");

            Assert.Contains("The scheduled task has been deleted.", RunMain(""));

            Assert.Equal("prod", Placed("environment.txt"));
            Assert.Equal(BucketScript("d2d-package.downloads.example"), Placed(HelperConstant.FILE_NAME + ".ps1"));
            Assert.True(File.Exists(Path.Combine("Tasks", HelperConstant.TASK_NAME)));
        }

        [Fact]
        public void EnvironmentWithoutABucketStopsBeforeRegisteringTheTask()
        {
            TargetInvocationException thrown = Assert.Throws<TargetInvocationException>(() => RunMain("dev"));

            // Even though the run failed, environment.txt was already written and no task file
            // exists.
            Assert.IsType<WebException>(thrown.InnerException);
            Assert.Equal("dev", Placed("environment.txt"));
            Assert.False(File.Exists(Path.Combine("Tasks", HelperConstant.TASK_NAME)));
        }
    }
}
