/*
 * Runs the built updater end to end as a separate Mono process against a throwaway folder tree and
 * a local HTTP server, then checks the results on disk. Each test instance builds its own root
 * with an app folder holding two files and a script that writes a marker when it runs. It also
 * starts a listener that answers from the served dictionary. Tests put zip bytes into served, call
 * Run with the updater's arguments, and assert on the captured console text and on the files
 * afterwards; Dispose stops the listener and deletes the root.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using Xunit;

namespace Updater.Tests
{
    // Starts the built Updater.exe under Mono, as a user does, on an app folder and a
    // temp folder (TMPDIR) of the test's own, with zips served on 127.0.0.1
    public class UpdaterTests : IDisposable
    {
        private readonly string updater = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Updater.exe");
        /// <summary>
        /// The GUID suffix gives every test instance its own root, so no two tests share folders.
        /// </summary>
        private readonly string root = Path.Combine(Path.GetTempPath(), "UpdaterTests_" + Guid.NewGuid().ToString());
        private readonly string appDir;
        private readonly string appExe;
        private readonly string tempDir;
        /// <summary>
        /// Keyed by the request's absolute path with its leading slash, such as "/update.zip", and
        /// read on the listener's thread.
        /// </summary>
        private readonly Dictionary<string, byte[]> served = new Dictionary<string, byte[]>();
        private readonly HttpListener listener = new HttpListener();
        private readonly string baseUrl;

        public UpdaterTests()
        {
            // Because of the space in this folder name, every argument that carries this path must
            // stay quoted, as Run does.
            appDir = Path.Combine(root, "app folder");
            tempDir = Path.Combine(root, "temp");
            Directory.CreateDirectory(tempDir);
            Directory.CreateDirectory(appDir);
            // Every package replaces a.txt and none contains keep.txt, so AssertAppUpdated can
            // tell replaced files from untouched ones.
            File.WriteAllText(Path.Combine(appDir, "a.txt"), "old");
            File.WriteAllText(Path.Combine(appDir, "keep.txt"), "keep");

            // The app: a script that leaves a marker beside itself
            appExe = Path.Combine(appDir, "app.sh");
            File.WriteAllText(appExe, "#!/bin/sh\necho ran > \"$(dirname \"$0\")/marker\"\n");
            // The updater starts this script directly, so it needs execute permission.
            Process.Start("chmod", "+x \"" + appExe + "\"").WaitForExit();

            // Serve the files in 'served' on a free port, 404 for anything else
            var probe = new TcpListener(IPAddress.Loopback, 0);
            // Binding to port 0 lets the OS pick a free port, which is then released for
            // HttpListener to take.
            probe.Start();
            baseUrl = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port + "/";
            probe.Stop();
            listener.Prefixes.Add(baseUrl);
            listener.Start();
            Task.Run(() =>
            {
                while (listener.IsListening)
                {
                    var context = listener.GetContext();
                    byte[] body;
                    // On a miss TryGetValue leaves body null, which the next line turns into an
                    // empty response.
                    context.Response.StatusCode = served.TryGetValue(context.Request.Url.AbsolutePath, out body) ? 200 : 404;
                    context.Response.Close(body ?? new byte[0], false);
                }
            });
        }

        public void Dispose()
        {
            listener.Close();
            Directory.Delete(root, true);
        }

        [Fact]
        public void DownloadPhase_UpdatesAppFolderAndStartsApp()
        {
            served["/update.zip"] = Zip(withUpdater: true);

            Assert.Contains("Files updated successfully.", Run(baseUrl + "update.zip", appDir, appExe));
            AssertAppUpdated();
            // After the download phase, nothing may be left in the temp folder.
            Assert.Empty(Directory.GetFileSystemEntries(tempDir));
        }

        [Fact]
        public void CopyPhase_CopiesFolderOverAppAndStartsApp()
        {
            string extracted = Path.Combine(tempDir, "extracted");
            WritePackage(extracted, withUpdater: false);

            // In the copy-phase form, "update" selects the phase and is followed by the source
            // folder, the app folder and the app to start.
            Assert.Contains("Files updated successfully.", Run("update", extracted, appDir, appExe));
            AssertAppUpdated();
            Assert.False(Directory.Exists(extracted));
        }

        [Theory]
        [InlineData("Update parameters are missing.", "update", "a", "b")]
        [InlineData("Update parameters are missing.", "url", "a")]
        [InlineData("File copy error:", "update", "missing", "app", "app.sh")]
        public void ShortArgumentsOrFailedCopy_AreReported(string expected, params string[] args)
        {
            // Three arguments after "update" are too few, as is one after "url". A source folder
            // that does not exist makes the copy fail.
            Assert.Contains(expected, Run(args));
        }

        [Theory]
        [InlineData("missing.zip", "Zip file download error:")]
        [InlineData("notzip.zip", "Zip file extraction error:")]
        [InlineData("noupdater.zip", "New Updater.exe not found:")]
        public void FailedDownloadStep_IsReportedAndAppLeftAlone(string name, string expected)
        {
            // Both bodies are served in every case, so only the name picks the failing step;
            // missing.zip is absent from served and gets a 404.
            served["/notzip.zip"] = new byte[] { 1, 2, 3, 4 };
            served["/noupdater.zip"] = Zip(withUpdater: false);

            Assert.Contains(expected, Run(baseUrl + name, appDir, appExe));
            // a.txt still reads "old" and no marker exists, which shows that nothing was copied
            // and the app was not started.
            Assert.Equal("old", File.ReadAllText(Path.Combine(appDir, "a.txt")));
            Assert.False(File.Exists(Path.Combine(appDir, "marker")));
        }

        // Runs Updater.exe and returns its output, which ends once the copy phase and
        // the app that it starts have exited too: they write to the same console
        private string Run(params string[] args)
        {
            var info = new ProcessStartInfo("mono", string.Join(" ", new[] { updater }.Concat(args).Select(a => "\"" + a + "\"")))
            {
                UseShellExecute = false,
                RedirectStandardOutput = true
            };
            // Under Mono, Path.GetTempPath reads TMPDIR, so the updater's temporary files land in
            // tempDir.
            info.EnvironmentVariables["TMPDIR"] = tempDir;
            using (var process = Process.Start(info))
            {
                // The output ends only when every process writing to this console has exited. The
                // 60 second limit turns a hung run into a failed test.
                var output = process.StandardOutput.ReadToEndAsync();
                Assert.True(output.Wait(TimeSpan.FromSeconds(60)), "Updater did not finish");
                return output.Result;
            }
        }

        // An update: a file that replaces one in the app folder and one in a subfolder
        private void WritePackage(string dir, bool withUpdater)
        {
            Directory.CreateDirectory(Path.Combine(dir, "sub"));
            File.WriteAllText(Path.Combine(dir, "a.txt"), "new");
            File.WriteAllText(Path.Combine(dir, "sub", "b.txt"), "sub");
            if (withUpdater)
            {
                // Copies the updater under test, so the download phase finds an Updater.exe in the
                // package.
                File.Copy(updater, Path.Combine(dir, "Updater.exe"));
            }
        }

        private byte[] Zip(bool withUpdater)
        {
            // The name becomes "package_True" or "package_False". Both the copy and the zip
            // creation fail if their target exists, so each flag can be used once per test.
            string dir = Path.Combine(root, "package_" + withUpdater);
            WritePackage(dir, withUpdater);
            ZipFile.CreateFromDirectory(dir, dir + ".zip");
            return File.ReadAllBytes(dir + ".zip");
        }

        private void AssertAppUpdated()
        {
            Assert.Equal("new", File.ReadAllText(Path.Combine(appDir, "a.txt")));
            Assert.Equal("sub", File.ReadAllText(Path.Combine(appDir, "sub", "b.txt")));
            Assert.Equal("keep", File.ReadAllText(Path.Combine(appDir, "keep.txt")));
            // The marker proves that the app script ran after the update.
            Assert.True(File.Exists(Path.Combine(appDir, "marker")));
        }
    }
}
