/*
 * Downloads an auto-update zip for the chosen environment and installs the PowerShell script
 * inside it. DownloadFileFromS3 runs a fixed sequence. CreateFolder empties the temp subfolder and
 * records the environment in environment.txt, and SetEnvInS3Bucketurl builds the URL. The download
 * step then saves the zip into temp, and ExtractZip unpacks it, moves the script up into the main
 * folder under the caller's file name, and removes temp. Each step gets the folder and temp-folder
 * name as arguments, and the instance keeps no state.
 */
using System;
using System.Net;
using System.IO;
using System.IO.Compression;
using System.Net.Http;

namespace GalraNo.Mobile.D2d.AutoUpdate
{
    public class DownloadFile
    {
        /// <summary>
        /// Download the s3 bucket GalranoD2d folder for the autoupdate feature.
        /// </summary>
        /// <param name="GalraNoD2DPowerShellFolder">Folder that receives the PowerShell script.</param>
        /// <param name="FileName">File name with the .zip extention.</param>
        /// <param name="Environment">environment dev, stage, prod.</param>
        public void DownloadFileFromS3(string GalraNoD2DPowerShellFolder, string FileName, string Environment)
        {
            string tempFolderName = HelperConstant.TEMP_FOLDER;
            // Trimmed once here so environment.txt and the URL both get the same value; a null
            // Environment throws at this call, and no exception from the later steps is caught.
            Environment = Environment.Trim();
            Console.WriteLine("Downloading the PowerShell file..");
            //Create folder
            CreateFolder(GalraNoD2DPowerShellFolder, Environment, tempFolderName);

            string s3Url = SetEnvInS3Bucketurl(Environment);
            Console.WriteLine(s3Url);
            // Must follow CreateFolder, which leaves an empty temp folder for the zip to be
            // written into.
            SetSslProtocols(GalraNoD2DPowerShellFolder, FileName, tempFolderName, s3Url);

        }

        /// <summary>
        /// Sets up a handler limited to TLS 1.2 and 1.3 that rejects any certificate with a policy
        /// error, and disposes it after the download and extraction called from here have returned.
        /// </summary>
        private void SetSslProtocols(string GalraNoD2DPowerShellFolder, string FileName, string tempFolderName, string s3Url)
        {
            // Create an instance of HttpClientHandler
            var httpClientHandler = new HttpClientHandler();

            // Accept only certificates that pass validation
            httpClientHandler.ServerCertificateCustomValidationCallback = (sender, cert, chain, sslPolicyErrors) => sslPolicyErrors == System.Net.Security.SslPolicyErrors.None;

            // Set the SSL protocols
            httpClientHandler.SslProtocols = System.Security.Authentication.SslProtocols.Tls12 
                                             | System.Security.Authentication.SslProtocols.Tls13;

            // Create the HttpClient with the configured handler
            using (httpClientHandler)
            {
                DownloadAutoUpdateZipFolder(GalraNoD2DPowerShellFolder, FileName, tempFolderName, s3Url, httpClientHandler);
            }
        }

        private void DownloadAutoUpdateZipFolder(string GalraNoD2DPowerShellFolder, string FileName, string tempFolderName, string s3Url, HttpClientHandler httpClientHandler)
        {
            // GetFileName drops any directory part of FileName, so "GalraNoD2DPowerShell" becomes
            // "GalraNoD2DPowerShell.zip", saved as
            // C:\GalraNoD2D\AutoUpdate\temp\GalraNoD2DPowerShell.zip.
            string zipFileName = Path.GetFileName(FileName + ".zip");
            string zipFilePath = Path.Combine(GalraNoD2DPowerShellFolder, tempFolderName, zipFileName);

            using (var downloadAutoupdateClient = new WebClient())
            {
                // A failed request throws out of this method, and whatever it left in temp is
                // removed by CreateFolder on the next run.
                downloadAutoupdateClient.DownloadFile(s3Url, zipFilePath);
            }
            Console.WriteLine("Download completed!");
            zipFilePath = Path.Combine(GalraNoD2DPowerShellFolder, tempFolderName, zipFileName);
            ExtractZip(zipFilePath, GalraNoD2DPowerShellFolder, FileName, tempFolderName);
        }


        /// <summary>
        /// Recursively deletes an existing temp folder and recreates it empty, so extraction never
        /// meets files from an earlier run. CreateDirectory also creates the parent folder, which
        /// SetEnvironment then needs to exist.
        /// </summary>
        private void CreateFolder(string GalraNoD2DPowerShellFolder, string environment, string tempFolderName)
        {
            string targetDirectory = Path.Combine(GalraNoD2DPowerShellFolder, tempFolderName);
            Console.WriteLine(targetDirectory);

            // Delete what an earlier run that stopped partway left in the temp folder
            if (Directory.Exists(targetDirectory))
            {
                DeleteTempFolder(targetDirectory);
            }

            // Check if the directory exists
            if (!Directory.Exists(targetDirectory))
            {
                // Create the directory if it doesn't exist
                Directory.CreateDirectory(targetDirectory);
            }

            //Environment setup new method
            SetEnvironment(GalraNoD2DPowerShellFolder, environment);            

        }

        private string SetEnvInS3Bucketurl(string Environment)
        {
            string s3Url = string.Empty;
            if (Environment.ToLower() != EnumEnvironmentType.prod.ToString())
            {
                s3Url = $"https://d2d-package-{Environment}.downloads.example/Autoupdate/AutoUpdate.zip";
            }
            else
            {
                s3Url = $"https://d2d-package.downloads.example/Autoupdate/AutoUpdate.zip";
            }
            string s3Endpoint = System.Environment.GetEnvironmentVariable("S3_ENDPOINT");
            if (!string.IsNullOrEmpty(s3Endpoint))
            {
                s3Url = s3Endpoint + "/" + s3Url.Substring("https://".Length);
            }
            return s3Url;
        }

        private void SetEnvironment(string GalraNoD2DPowerShellFolder, string Environment)
        {
            // FileMode.Create replaces any earlier environment.txt, so the file holds only the
            // latest environment.
            StreamWriter writeEnvironmentFile = new StreamWriter(new FileStream(Path.Combine(GalraNoD2DPowerShellFolder, "environment.txt"), FileMode.Create, FileAccess.Write));
            writeEnvironmentFile.Write(Environment.Trim());
            writeEnvironmentFile.Close();
        }              

        /// <summary>
        /// Unpacks into temp, moves the script out, then deletes temp along with the downloaded
        /// zip; FileName becomes e.g. "GalraNoD2DPowerShell.ps1" as the installed script name.
        /// </summary>
        private void ExtractZip(string zipFilePath, string destinationFolder, string FileName, string tempFolderName)
        {
            string tempFolderPath = Path.Combine(destinationFolder, tempFolderName);
            FileName += ".ps1";
            string targetFileName = "PowerShellAutoUpdateScript.ps1";
            Console.WriteLine(Path.Combine(destinationFolder, tempFolderName));

            // The archive must contain PowerShell\PowerShellAutoUpdateScript.ps1, because the move
            // step reads from that path inside temp.
            ZipFile.ExtractToDirectory(zipFilePath, Path.Combine(destinationFolder, tempFolderName));
            PlaceThePowerShellScriptToDestinationFolder(destinationFolder, FileName, tempFolderName, targetFileName);
            DeleteTempFolder(tempFolderPath);
            Console.WriteLine("File delete successfully.");
        }

        private static void PlaceThePowerShellScriptToDestinationFolder(string destinationFolder, string FileName, string tempFolderName, string targetFileName)
        {
            string sourceFilePathInTemp = Path.Combine(destinationFolder, tempFolderName, targetFileName);
            Console.WriteLine("File copied start.");
            Console.WriteLine(sourceFilePathInTemp);

            // Removes the previously installed script first, because File.Move throws when the
            // destination file already exists.
            DeleteFile(destinationFolder, FileName);

            // Moves temp\PowerShell\PowerShellAutoUpdateScript.ps1 to e.g.
            // C:\GalraNoD2D\AutoUpdate\GalraNoD2DPowerShell.ps1, the path the scheduled task runs.
            File.Move(Path.Combine(destinationFolder, tempFolderName, "PowerShell", targetFileName), Path.Combine(destinationFolder, FileName));
            Console.WriteLine("File copied successfully.");
            Console.WriteLine(sourceFilePathInTemp + tempFolderName);
        }

        private static void DeleteFile(string destinationFolder, string FileName)
        {
            string targetFilePath = Path.Combine(destinationFolder, FileName);
            Console.WriteLine(" Delete File " + targetFilePath);

            // Check if the directory exists
            if (!Directory.Exists(targetFilePath))
            {
                // File.Delete does not throw when the file is absent, so a first install with no
                // earlier script passes through.
                File.Delete(targetFilePath);
            }
        }

        /// <summary>
        /// Directory.Delete throws if the folder is missing; CreateFolder checks first, and
        /// ExtractZip calls it right after extracting into the folder.
        /// </summary>
        private static void DeleteTempFolder(string tempFolderPath)
        {
            // Delete the folder and its contents
            Directory.Delete(tempFolderPath, true);
        }
    }
}
