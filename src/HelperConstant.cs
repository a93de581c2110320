/*
 * Fixed names and paths for the install folder, its temp subfolder, the script's base name, and
 * the scheduled task's name and description.
 */
namespace GalraNo.Mobile.D2d.AutoUpdate
{
    public static class HelperConstant
    {
        public const string TEMP_FOLDER = "temp\\";

        public const string TASK_DESCRIPTION = "Keeps your GalraNoD2D software up to date. If this task is disabled or stopped, your GalraNoD2D software will not be kept up to date, meaning new features may not work.";

        public const string TASK_NAME = "GalraNoD2D";

        public const string POWERSHELL_PATH = @"C:\GalraNoD2D\AutoUpdate\";

        /// <summary>
        /// Base name only: ".zip" is added for the download and ".ps1" for the installed script.
        /// </summary>
        public const string FILE_NAME = "GalraNoD2DPowerShell";
    }
}
