using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;

namespace Updater
{
    class Program
    {
        static async Task Main(string[] args)
        {
            // If the argument is "update", process as the copy phase
            if (args.Length > 0 && args[0].Equals("update", StringComparison.OrdinalIgnoreCase))
            {
                // Copy mode expects "update" plus three paths, in the order the download phase
                // passes them.
                if (args.Length < 4)
                {
                    Console.WriteLine("Update parameters are missing.");
                    return;
                }
                string updateTempExtractPath = args[1];  // Temporary zip extraction folder
                string updateDestinationPath = args[2];  // Main application folder
                string updateMainAppExe = args[3];       // The new version of the application that needs to be launched

                try
                {
                    // Copy the contents of the temporary folder to the main folder (overwriting existing files)
                    CopyFilesRecursively(new DirectoryInfo(updateTempExtractPath), new DirectoryInfo(updateDestinationPath));

                    Console.WriteLine("Files updated successfully.");

                    // Restart the main application
                    Process.Start(updateMainAppExe);
                }
                catch (Exception ex)
                {
                    Console.WriteLine("File copy error: " + ex.Message);
                }
                finally
                {
                    // Delete the temporary folder (if possible)
                    try
                    {
                        // This runs whether or not the copy succeeded, and a failure here is only
                        // reported.
                        Directory.Delete(updateTempExtractPath, true);
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine("Error while deleting temporary folder: " + ex.Message);
                    }
                }
                // This keeps copy mode from falling through to the download phase.
                return;
            }

            // Otherwise, process as the download/extract/start phase
            if (args.Length < 3)
            {
                Console.WriteLine("Update parameters are missing.");
                return;
            }

            string downloadUrl = args[0];
            string destinationPath = args[1];  // Original destination folder
            string mainAppExe = args[2];       // EXE of the main application to start

            // 1. Download the zip file
            string tempZipPath = Path.Combine(Path.GetTempPath(), "update_" + Guid.NewGuid().ToString() + ".zip");
            try
            {
                using (HttpClient client = new HttpClient())
                {
                    // The whole archive is held in memory before it is written to disk.
                    byte[] data = await client.GetByteArrayAsync(downloadUrl);
                    // Write the downloaded data (on a background thread)
                    await Task.Run(() => File.WriteAllBytes(tempZipPath, data));
                }
                Console.WriteLine("Zip file downloaded successfully: " + tempZipPath);
            }
            catch (Exception ex)
            {
                Console.WriteLine("Zip file download error: " + ex.Message);
                return;
            }

            // 2. Extract the zip file to a temporary folder
            string tempExtractPath = Path.Combine(Path.GetTempPath(), "updateExtract_" + Guid.NewGuid().ToString());
            try
            {
                // The GUID-named folder is new, so extraction never collides with existing files.
                ZipFile.ExtractToDirectory(tempZipPath, tempExtractPath);
                Console.WriteLine("Zip file extracted successfully: " + tempExtractPath);
            }
            catch (Exception ex)
            {
                Console.WriteLine("Zip file extraction error: " + ex.Message);
                return;
            }

            // 3. Delete the zip file in the Temp folder
            try
            {
                // A failed delete doesn't stop the update.
                File.Delete(tempZipPath);
                Console.WriteLine("Zip file in temp folder deleted.");
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error while deleting the zip file from temp: " + ex.Message);
            }

            // 4. Locate the new Updater.exe (located in the tempExtractPath folder) and start it in copy mode
            string newUpdaterPath = Path.Combine(tempExtractPath, "Updater.exe");
            // The copy phase is started from the extracted folder, so that folder must contain its
            // own Updater.exe. Each path is quoted so one with spaces stays a single argument.
            if (!File.Exists(newUpdaterPath))
            {
                Console.WriteLine("New Updater.exe not found: " + newUpdaterPath);
                return;
            }

            // Copy parameters: tempExtractPath, destinationPath, mainAppExe
            Process.Start(newUpdaterPath, $"\"update\" {QuoteArgument(tempExtractPath)} {QuoteArgument(destinationPath)} {QuoteArgument(mainAppExe)}");
        }

        // Quotes a value as a single command-line argument (Windows parsing rules)
        private static string QuoteArgument(string value)
        {
            if (value == null)
            {
                // A null value becomes an empty quoted argument "" so the argument position is
                // kept.
                value = string.Empty;
            }
            var sb = new StringBuilder("\"");
            int backslashes = 0;
            foreach (char c in value)
            {
                // Backslashes are only counted here, because how many to emit depends on whether a
                // quote follows them.
                if (c == '\\')
                {
                    backslashes++;
                    continue;
                }
                if (c == '"')
                {
                    // A quote preceded by n backslashes needs 2n+1 of them, so a\" becomes a\\\"
                    // and the parser gives back a\".
                    sb.Append('\\', backslashes * 2 + 1);
                }
                else
                {
                    // Backslashes not followed by a quote are literal and pass through unchanged.
                    sb.Append('\\', backslashes);
                }
                sb.Append(c);
                backslashes = 0;
            }
            // A trailing run is doubled so it doesn't escape the closing quote: C:\dir\ becomes
            // "C:\dir\\".
            sb.Append('\\', backslashes * 2);
            sb.Append('"');
            return sb.ToString();
        }

        // Recursive method to copy files and directories
        private static void CopyFilesRecursively(DirectoryInfo source, DirectoryInfo target)
        {
            foreach (DirectoryInfo dir in source.GetDirectories())
            {
                // An existing subdirectory is reused, so copying into an installed folder merges
                // rather than fails.
                DirectoryInfo newDir = target.CreateSubdirectory(dir.Name);
                CopyFilesRecursively(dir, newDir);
            }
            foreach (FileInfo file in source.GetFiles())
            {
                string destFile = Path.Combine(target.FullName, file.Name);
                // Existing files are overwritten, and files that exist only in the target are left
                // in place.
                file.CopyTo(destFile, true);
            }
        }
    }
}
