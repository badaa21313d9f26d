/*
 * Runs the update-and-launch program end to end and checks what it prints and which files it
 * leaves on the stick copy. The constructor copies the stick folder to a temporary path, Write and
 * Settings seed files and the settings XML into it, and Run optionally starts the FTP server,
 * waits for its port, pipes in the answers and returns all standard output. The last test calls
 * GetLabels directly.
 */
#region

using System;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Threading;
using USBInfo;
using Xunit;
#endregion
namespace AutoUpdateUSB.Tests
{
    // Each test runs the built program as its users do: through stubs/stick.sh on a fresh copy of stubs/stick/,
    // against stubs/ftpserver.sh serving stubs/ftp/.
    public class FTPsyncTests
    {
        /// <summary>
        /// With the usual bin/&lt;configuration&gt;/&lt;framework&gt; output folder under
        /// tests/AutoUpdateUSB.Tests, five levels up reach the repository root, which every
        /// relative stubs/ path and each started process's working directory rely on.
        /// </summary>
        private static readonly string _repo = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../.."));
        private const string Launched = "Fenbedex Manual System started in /media/FENBEDEX DMS/data";
        private const string Question = "Would you like to update?(Y/N)";
        /// <summary>
        /// xUnit builds a new instance for each test, so each test gets its own random folder and a
        /// fresh copy.
        /// </summary>
        private readonly string _stick = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());

        public FTPsyncTests()
        {
            Sh("cp -r stubs/stick '" + _stick + "'");
        }

        private static Process Start(string file, string arguments)
        {
            // Only stdin and stdout are redirected, so stderr text never appears in what Run
            // returns.
            return Process.Start(new ProcessStartInfo(file, arguments) { WorkingDirectory = _repo, UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true });
        }

        private static void Sh(string command)
        {
            // The command sits inside double quotes for sh -c, so it must not contain double
            // quotes itself, and paths in it are wrapped in single quotes instead.
            Start("sh", "-c \"" + command + "\"").WaitForExit();
        }

        private void Write(string file, string text)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(_stick, file)));
            File.WriteAllText(Path.Combine(_stick, file), text);
        }

        private void Settings(int updateDays, string systemLaunchPath)
        {
            // Replaces the whole settings file with just these two elements; values go in
            // unescaped.
            Write("UpdateUSB/UsbLaunchSettings.xml", "<UsbLaunchSettings><UpdateDays>" + updateDays + "</UpdateDays><SystemLaunchPath>" + systemLaunchPath + "</SystemLaunchPath></UsbLaunchSettings>");
        }

        private string Run(string answers, bool server = true)
        {
            Process ftp = server ? Start(_repo + "/stubs/ftpserver.sh", "stubs/ftp") : null;
            // Polls port 21 up to 50 times, 100 ms apart (about 5 s). If it never opens, the loop
            // ends quietly and the run goes on as if there were no server. With server false, no
            // polling happens.
            for (int i = 0; server && i < 50; i++)
            {
                try
                {
                    new TcpClient("127.0.0.1", 21).Close();
                    break;
                }
                catch (SocketException)
                {
                    Thread.Sleep(100);
                }
            }
            try
            {
                Process run = Start(_repo + "/stubs/stick.sh", "'" + _stick + "'");
                // All answers are written at once and stdin is then closed. For "y\n\n", y answers
                // the update question and the empty line answers "Press enter to exit".
                run.StandardInput.Write(answers);
                run.StandardInput.Close();
                return run.StandardOutput.ReadToEnd();
            }
            finally
            {
                // The server is killed even when the run throws, so port 21 is free for the next
                // test.
                if (ftp != null)
                {
                    ftp.Kill();
                    ftp.WaitForExit();
                }
            }
        }

        private bool Has(string file)
        {
            return File.Exists(Path.Combine(_stick, file));
        }

        [Fact]
        public void UpdateRunFetchesListFilesHtdocsAndNotesThenReplacesAndLaunches()
        {
            Write("data/htdocs/fenbedex/files/page.txt", "old");
            // This file is seeded with the server file's size, so the size-based sync keeps its
            // old text, while page.txt differs in size and is replaced.
            Write("data/htdocs/fenbedex/files/sub/image.txt", "Same size as the server file, kept..\n");
            Write("data/htdocs/fenbedex/files/kept.txt", "not on the server");
            string output = Run("y\n\n");
            Assert.Contains("Checking for updates...", output);
            Assert.Contains("Update of /UpdateUSB/UsbUpdateList.xml succeeded", output);
            Assert.True(Has("UpdateUSB/UsbUpdateList.xml") && Has("UpdateUSB/Fenbedex Manual System.exe") && Has("data/docs/guide.txt"));
            Assert.Contains("Skipping outside.txt: outside of the drive folder", output);
            // The update list names a path outside the drive folder; checking the filesystem root
            // proves it was skipped, not written.
            Assert.False(File.Exists("/outside.txt"));
            Assert.Equal("Stand-in htdocs file.\n", File.ReadAllText(Path.Combine(_stick, "data/htdocs/fenbedex/files/page.txt")));
            Assert.StartsWith("Same size", File.ReadAllText(Path.Combine(_stick, "data/htdocs/fenbedex/files/sub/image.txt")));
            Assert.True(Has("data/htdocs/fenbedex/files/kept.txt") && Has("Release Notes.txt") && Has("updated.txt"));
            Assert.True(Has("Fenbedex Manual System.exe") && Has("UpdateUSB/replaced.txt"));
            Assert.Matches("Update Completed! Time Elapsed: \\d+ Seconds.\nPress enter to exit.\n", output);
            Assert.EndsWith(Launched + "\n", output);
        }

        [Fact]
        public void NotDueLaunchesTheSettingsProgramWithoutAsking()
        {
            // Today's date marks the update as not due, so no question is asked and no server is
            // needed.
            Write("updated.txt", DateTime.Now.ToString("yyyy-MM-dd"));
            Write("data/other.sh", "#!/bin/sh\necho other started");
            Sh("chmod +x '" + _stick + "/data/other.sh'");
            // The launch path uses a backslash separator; the output shows only the script's echo.
            Settings(30, "data\\other.sh");
            Assert.Equal("other started\n", Run("", false));
        }

        [Fact]
        public void UpdateDaysOutOfRangeFallsBackTo30AndTheOldProgramIsReplacedOnlyOnce()
        {
            // Forty days exceed the fallback of 30 but not 90, so the question appearing shows 90
            // was rejected.
            Write("updated.txt", DateTime.Now.AddDays(-40).ToString("yyyy-MM-dd"));
            // With replaced.txt already present, the program file is not copied to the stick root
            // again.
            Write("UpdateUSB/replaced.txt", "");
            Settings(90, "data\\missing.exe");
            string output = Run("y\n\n");
            Assert.StartsWith(Question, output);
            Assert.True(Has("Release Notes.txt"));
            Assert.False(Has("Fenbedex Manual System.exe"));
            Assert.EndsWith(Launched + "\n", output);
        }

        [Fact]
        public void DeclinedDownloadsNothingAndABrokenSettingsFileLeavesTheDefaults()
        {
            // Truncated XML that cannot be parsed; the expected output still names the default
            // launch folder.
            Write("UpdateUSB/UsbLaunchSettings.xml", "<UsbLaunchSettings>");
            Assert.Equal(Question + "\n" + Launched + "\n", Run("n\n"));
            Assert.False(Has("UpdateUSB/UsbUpdateList.xml") || Has("updated.txt"));
        }

        [Fact]
        public void WithNoServerItReportsTheErrorAndStillLaunches()
        {
            string output = Run("y\n\n", false);
            Assert.Contains("Error: ", output);
            Assert.EndsWith(Launched + "\n", output);
            // Without a successful update, no date is recorded, so the next run asks again.
            Assert.False(Has("updated.txt"));
        }

        [Fact]
        public void ALabelThatNoDriveHasIsNotFound()
        {
            // A missing label gives this fixed message rather than null or an exception.
            Assert.Equal("Volume Label not found", new GetLabels().drv("NO SUCH LABEL"));
        }
    }
}
