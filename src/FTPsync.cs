/*
 * Finds the USB drive by volume label, decides whether an update is due, and if so downloads new
 * files over FTP through WinSCP before starting the manual system program from the drive.
 * SynchFolder drives the whole run: it sets the static _drivePath and _launchPath that every other
 * helper reads, so those helpers only work after it has set them. It loads the optional launch
 * settings, compares the date stored in updated.txt with the update interval, and asks the user. A
 * confirmed update fetches the update list XML, downloads each listed file, synchronizes a files
 * folder, replaces release notes and writes the new date. Any exception is printed and the program
 * is launched anyway.
 */
#region

using System;
using System.Collections.Generic;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Timers;
using System.Xml.Serialization;
using Timer = System.Timers.Timer;
using WinSCP;
using USBInfo;
#endregion
namespace AutoUpdateUSB
{
    /// <summary>
    /// One entry of the update list: the remote file is FtpPath + Filename and it is saved at drive
    /// root + UsbPath + Filename, so both paths need their trailing separators.
    /// </summary>
    public class UpdateFile
    {
        [XmlElement("Filename")]
        public String Filename { get; set; }

        [XmlElement("FtpPath")]
        public String FtpPath { get; set; }

        [XmlElement("UsbPath")]
        public String UsbPath { get; set; }
    }

    [XmlRoot("UsbUpdateList")]
    public class UsbUpdateList
    {
        /// <summary>
        /// Starts with an empty list, so a document with no UpdateFile elements deserializes to an
        /// empty list rather than null.
        /// </summary>
        public UsbUpdateList()
        {
            UpdateFiles = new List<UpdateFile>();
        }
        [XmlElement("UpdateFile")]
        public List<UpdateFile> UpdateFiles { get; set; }
    }

    /// <summary>
    /// Optional per-drive settings read from UpdateUSB\UsbLaunchSettings.xml; SystemLaunchPath is
    /// relative to the drive root.
    /// </summary>
    [XmlRoot("UsbLaunchSettings")]
    public class UsbLaunchSettings
    {
        [XmlElement("UpdateDays")]
        public int UpdateDays { get; set; }

        [XmlElement("SystemLaunchPath")]
        public String SystemLaunchPath { get; set; }
    }

    class FTPsync
    {
        /// <summary>
        /// Shared by every WinSCP session the class opens; each session reconnects with these
        /// options.
        /// </summary>
        private static readonly SessionOptions sessionOptions = new SessionOptions
                                               	{
                                               		Protocol = Protocol.Ftp,
                                               		HostName = "usb.updates.example",
                                               		UserName = "<FTP_USER>",
                                               		Password =
                                               			"<FTP_PASSWORD>",
                                               	};

        /// <summary>
        /// Drive root as returned by the label lookup; every path is built by plain concatenation
        /// onto it, so it is expected to end with a separator.
        /// </summary>
        private static string _drivePath;
        private static string _launchPath;
        /// <summary>
        /// Incremented once per one-second timer tick, so it approximates elapsed seconds of the
        /// update run.
        /// </summary>
        public static	int	Timercount	= 0;
        /// <summary>
        /// Default interval in days between prompts; replaced only by a settings value from 1 to
        /// 60.
        /// </summary>
        private static int _updateDays = 30;

        static void Main()
        {
            SynchFolder();
        }

        /// <summary>
        /// Downloads the update list XML from the FTP path named in app settings to the drive,
        /// returning false when the remote file does not exist.
        /// </summary>
        private static bool GetUpdateFileList()
        {
            string localUpdateListFile = ConfigurationManager.AppSettings["UsbUpdateListFilename"].ToString();
            string hostUpdateListPath = ConfigurationManager.AppSettings["UsbUpdateListFtpPath"].ToString();
            string localUpdateListPath = ConfigurationManager.AppSettings["UsbUpdateListUsbPath"].ToString();

            using (Session session = new Session ())
            {
                session.FileTransferred += FileTransferred;
                // WinSCP is run from a copy stored on the drive itself, not from an installed one.
                session.ExecutablePath = _drivePath + @"UpdateUSB\WINSCP\WinSCP.exe";
                // Connect
                session.Open(sessionOptions);

                // Download files
                var transferOptions = new TransferOptions();
                // Caps the transfer rate; the same limit is used for every download here.
                transferOptions.SpeedLimit = 16384;
                var remotePath = hostUpdateListPath + localUpdateListFile;
                var path = _drivePath + localUpdateListPath + localUpdateListFile;
	        	if (session.FileExists(remotePath))
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(path));
                    TransferOperationResult result = session.GetFiles(remotePath, path, false, transferOptions);
                    // Check throws when the transfer had errors, so reaching the return means the
                    // result was successful.
                    result.Check();
                    return result.IsSuccess;
                }
            }
            return false;
        }

        /// <summary>
        /// Reads back the list saved by GetUpdateFileList from the same app-setting paths;
        /// FileMode.Open throws if the file is absent.
        /// </summary>
        private static UsbUpdateList GetUpdateFilesFromXml()
        {
            UsbUpdateList updateList;
            String localUpdateListFile = ConfigurationManager.AppSettings["UsbUpdateListFilename"].ToString();
            String localUpdateListPath = ConfigurationManager.AppSettings["UsbUpdateListUsbPath"].ToString();
            String updateListFilePath = _drivePath + localUpdateListPath + localUpdateListFile;

            XmlSerializer sReader = new XmlSerializer(typeof(UsbUpdateList));

            using (FileStream stream = new FileStream(updateListFilePath, FileMode.Open))
            {
                updateList = (UsbUpdateList)sReader.Deserialize(stream);
            }

            return updateList;
        }

        /// <summary>
        /// SynchFolder calls this only after confirming the file exists, and catches any parse
        /// failure to keep the defaults.
        /// </summary>
        private static UsbLaunchSettings GetLaunchSettingsFromXml()
        {
            String launchSettingsFilePath = _drivePath + @"UpdateUSB\UsbLaunchSettings.xml";
            UsbLaunchSettings settings;

            XmlSerializer sReader = new XmlSerializer(typeof(UsbLaunchSettings));

            using (FileStream stream = new FileStream(launchSettingsFilePath, FileMode.Open))
            {
                settings = (UsbLaunchSettings)sReader.Deserialize(stream);
            }

            return settings;
        }
        
        private static void Timertick(object sender, EventArgs e)
        {
        	Timercount++;
        }

        /// <summary>
        /// Accepts only the exact answers Y, y, Yes, YES or yes; anything else, including an empty
        /// line, declines.
        /// </summary>
        public static bool DoUpdate()
        {
            Console.WriteLine("Would you like to update?(Y/N)");
            string answer = Console.ReadLine();
            if (answer == "Y" || answer == "y" || answer == "Yes" || answer == "YES" || answer == "yes")
            {
                return true;
            }
            return false;
        }

        private static void SynchFolder()
        {
            Boolean doUpdate = false;
            // Slashes become dashes in the saved date, which is parsed back with
            // Convert.ToDateTime on the next run.
            string timerDate = DateTime.Now.ToShortDateString();
            timerDate = timerDate.Replace("/", "-");
            // Started before any work so the reported time covers the prompt, downloads and
            // synchronization.
            Timer myTimer = new Timer(1000);
            myTimer.Elapsed += Timertick;
            myTimer.Start();
            var usbInfo = new GetLabels();
            _drivePath = usbInfo.drv("FENBEDEX DMS");
            // The lookup reports a missing label with this sentinel string, so the shorter label
            // is tried as a fallback.
            if (_drivePath == "Volume Label not found")
            {
                _drivePath = usbInfo.drv("FENBEDEX");
            }
            try
            {
                _launchPath = _drivePath + @"data\FenbedexManualSystem.exe";
                _updateDays = 30;
                // Defaults are set first so a missing or unreadable settings file still leaves a
                // usable launch path and interval.
                if (File.Exists(_drivePath + @"UpdateUSB\UsbLaunchSettings.xml"))
                {
                    try
                    {
                        UsbLaunchSettings settings = GetLaunchSettingsFromXml();
                        if (settings != null)
                        {
                            if (!string.IsNullOrEmpty(settings.SystemLaunchPath))
                            {
                                // A configured launch path is used only if that file exists on the
                                // drive.
                                if (File.Exists(_drivePath + settings.SystemLaunchPath))
                                {
                                    _launchPath = _drivePath + settings.SystemLaunchPath;
                                }
                            }
                            // For example UpdateDays 90 or 0 is ignored and the interval stays 30.
                            if (settings.UpdateDays > 0 && settings.UpdateDays <= 60)
                            {
                                _updateDays = settings.UpdateDays;
                            }
                        }
                    }
                    catch (Exception)
                    {
                        // DO NOTHING. USE DEFAULTS IF THIS IS BORKED
                    } 
                }

                if (File.Exists(_drivePath + "updated.txt")) {
                    string old         = File.ReadAllText(_drivePath + "updated.txt");
                	var    olddatetime = Convert.ToDateTime(old);
                	// With a 30-day interval, a date stored 31 days ago prompts the user; one
                	// stored 10 days ago skips straight to launching.
                	if ((DateTime.Now - olddatetime).TotalDays >= _updateDays) {
                		doUpdate = DoUpdate();
                	}
                } else {
                	// No record of a previous update means the user is always asked.
                	doUpdate = DoUpdate();
                }
                if (doUpdate) 
                {
                	Console.WriteLine("Checking for updates...");
                    // If the list cannot be fetched, per-file downloads are skipped but the folder
                    // sync and the rest of the update still run.
                    if (GetUpdateFileList())
                    {
                        var updateFileList = GetUpdateFilesFromXml();
                        if (updateFileList != null && updateFileList.UpdateFiles != null)
                        {
                            foreach (UpdateFile updateFile in updateFileList.UpdateFiles)
                            {
                                // A new connection is opened for each listed file.
                                using (Session session = new Session ())
                                {
                                    session.FileTransferred += FileTransferred;
                                    session.ExecutablePath = _drivePath + @"UpdateUSB\WINSCP\WinSCP.exe";
                                    // Connect
                                    session.Open(sessionOptions);

                                    // Download files
                                    var transferOptions = new TransferOptions();
                                    transferOptions.SpeedLimit = 16384;
                                    var remotePath = updateFile.FtpPath + updateFile.Filename;
                                    var path = _drivePath + updateFile.UsbPath + updateFile.Filename;
                                    // Rejects entries whose UsbPath or Filename would resolve
                                    // outside the drive root; continue still disposes the session
                                    // through using.
                                    if (!IsInsideFolder(path, _drivePath))
                                    {
                                        Console.WriteLine("Skipping {0}: outside of the drive folder", updateFile.Filename);
                                        continue;
                                    }
                                    // Remote files that are missing are skipped without error, and
                                    // Check throws on a failed download, which ends the run in the
                                    // outer catch.
                                    if (session.FileExists(remotePath))
                                    {
                                        Directory.CreateDirectory(Path.GetDirectoryName(path));
                                        session.GetFiles(remotePath, path, false, transferOptions).Check();
                                    }
                                }
                            }
                        }
                    }
                    string htdocspath = _drivePath + @"data\htdocs\fenbedex\files";
                    using (Session session = new Session ())
                    {
                        session.FileTransferred += FileTransferred;
                        session.ExecutablePath = _drivePath + @"UpdateUSB\WINSCP\WinSCP.exe";
                        // Connect
                        session.Open(sessionOptions);

                        // Download
                        var transferOptions = new TransferOptions();
                        transferOptions.SpeedLimit = 16384;
                        // Local mode updates the drive folder from the remote one, copying files
                        // whose size differs, without deleting local files or mirroring.
                        var result = session.SynchronizeDirectories(SynchronizationMode.Local, htdocspath, "/data/htdocs/fenbedex/files", false, false, SynchronizationCriteria.Size, transferOptions);
                        result.Check();
                    }
                    GetReleaseNotes(_drivePath);
                    ReplaceOldProgram(_drivePath);
                    // Written only after all steps succeed, so a failed update prompts again on
                    // the next run.
                    File.WriteAllText(_drivePath + "updated.txt", timerDate);
                    myTimer.Stop();
                    Console.WriteLine("Update Completed! Time Elapsed: " + Timercount +" Seconds.");					
                    Console.WriteLine("Press enter to exit.");
                    Console.ReadLine();
                    LaunchManualSystem();
                }
                else
                {
                    LaunchManualSystem();
                }
            }
            catch (Exception e)
            {
                // Every failure ends here: the error is shown, the user presses enter, and the
                // existing program is launched anyway.
                Console.WriteLine("Error: {0}", e);
                Console.ReadLine();
                LaunchManualSystem();
            }
        }

        /// <summary>
        /// Resolves both paths to absolute form and checks a case-insensitive prefix; the added
        /// trailing separator stops E:\data2\x from matching base E:\data.
        /// </summary>
        private static bool IsInsideFolder(string path, string baseFolder)
        {
            // An empty base falls back to the current directory.
            string fullBase = Path.GetFullPath(string.IsNullOrEmpty(baseFolder) ? "." : baseFolder);
            if (!fullBase.EndsWith(Path.DirectorySeparatorChar.ToString()))
            {
                fullBase += Path.DirectorySeparatorChar;
            }
            string fullPath = Path.GetFullPath(path);
            return fullPath.StartsWith(fullBase, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Starts the chosen executable with the drive's data folder as its working directory and
        /// does not wait for it.
        /// </summary>
        private static void LaunchManualSystem()
        {
            ProcessStartInfo processStartInfo = new ProcessStartInfo(_launchPath);
            processStartInfo.WorkingDirectory = _drivePath + "\\data";
            Process.Start(processStartInfo);
        }

        /// <summary>
        /// Copies the program from UpdateUSB to the drive root once; the marker file replaced.txt
        /// prevents the copy on later updates.
        /// </summary>
        public static void ReplaceOldProgram(string drivepath)
        {
            if (!File.Exists(drivepath + @"UpdateUSB\replaced.txt"))
            {
                File.Create(drivepath + @"UpdateUSB\replaced.txt").Dispose();
                File.Copy(drivepath + @"UpdateUSB\Fenbedex Manual System.exe", drivepath + @"Fenbedex Manual System.exe", true);
            }
        }

        public static void GetReleaseNotes(string drivePath)
        {
            var listoffiles = Directory.GetFiles(drivePath);
            foreach (var file in listoffiles)
            {
                // Directory.GetFiles returns full paths, so with a root like E:\ the characters at
                // positions 3 to 9 are the start of the file name, e.g. E:\Release Notes.txt
                // matches and is deleted.
                if (file.Length >= 10 && file.Substring(3, 7) == "Release")
                {
                    Console.WriteLine(file);
                    File.Delete(file);
                }
            }
            using (Session session = new Session ())
            {
                session.FileTransferred += FileTransferred;
                session.ExecutablePath = drivePath + @"UpdateUSB\WINSCP\WinSCP.exe";
                // Connect
                session.Open(sessionOptions);

                // Download files
                var transferOptions = new TransferOptions();
                transferOptions.SpeedLimit = 16384;
                var remotePath = "/Release Notes/Release Notes.txt";
                if (session.FileExists(remotePath))
                {
                    // Downloads the notes into the drive root, where the next update's scan finds
                    // and removes them.
                    session.GetFiles(remotePath, drivePath).Check();
                }
            }
        }

        /// <summary>
        /// Handler attached to every session, printing one line per transferred file with its
        /// error, if any.
        /// </summary>
        static void FileTransferred(object sender, TransferEventArgs e)
        {
            if (e.Error == null)
            {
                Console.WriteLine("Update of {0} succeeded",
                    e.FileName);
            }
            else
            {
                Console.WriteLine("Update of {0} failed: {1}",
                    e.FileName, e.Error);
            }
        }
    }
}
