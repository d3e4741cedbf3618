/*
 * Checks a list of base URLs for a newer application version and downloads that version's files
 * into a per-version downloads folder, checking them against SHA256 sums. It then moves the folder
 * into the application folder and launches the new executable. Start arms a one-shot timer whose
 * handler runs an update pass and then schedules the next one two hours later. ProcessUpdateByUrl
 * reads the remote version into NewVersionApp. FilenameList, FilenameFullPath and every download
 * method build their paths and URLs from it, so DownloadVersion must run before them.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Seven.Utils;
using static Seven.Utils.Web;

namespace Updater
{
    public class AppUpdater
    {
        public static readonly string AppNameFolder = "Seven";
        public static readonly string DownloadsFolderPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), AppNameFolder, "Downloads");
        public static readonly string ApplicationFolderPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), AppNameFolder, "Application");
        readonly int? CurrentVersionApp;
        public int? NewVersionApp;
        System.Timers.Timer timer;
        /// <summary>
        /// While either flag is true, ProcessUpdateByUrl holds a finished download and does not
        /// move it into the application folder.
        /// </summary>
        public bool isCantRestart = false;
        public bool isCantRestartService = false;
        public string BaseUrl;
        readonly string[] ListBaseUrls;
        public readonly string FilenameVersion;
        readonly string filenameForList = "list.txt";

        public AppUpdater(string[] listBaseUrls, int currentVersionApp) {
            CurrentVersionApp = currentVersionApp;
            ListBaseUrls = listBaseUrls;
            FilenameVersion = Path.Combine(DownloadsFolderPath, "version.txt");
        }

        /// <summary>
        /// For example, NewVersionApp 42 gives Downloads\42\list.txt.
        /// </summary>
        public string FilenameList {
            get => Path.Combine(DownloadsFolderPath, NewVersionApp.ToString(), filenameForList);
        }

        public void Start() {
            // No repeat by itself: each pass sets Interval when it ends, which starts the next
            // one, so passes never overlap.
            timer = new()
            {
                Interval = 3000,
                AutoReset = false
            };
            timer.Elapsed += ProcessUpdate;
            timer.Enabled = true;
        }

        public void ProcessUpdate(Object source, System.Timers.ElapsedEventArgs e) {
            try {
                ProcessUpdate(exit: true, isReinstall: false);
            } finally {
                // Set in finally so the next pass is scheduled even when the update pass throws.
                if(timer != null) timer.Interval = 2 * 60 * 60 * 1000; // 2 hour
            }
        }

        /// <summary>
        /// Starts from an empty downloads folder and tries each base URL in order. The first URL
        /// that yields an installed newer version launches it and then either ends the process or
        /// stops the loop. If no URL succeeds, nothing is started.
        /// </summary>
        public void ProcessUpdate(bool exit = true, bool isReinstall = false) {
            DeleteCurrentDownloads();
            Directory.CreateDirectory(DownloadsFolderPath);
            foreach (var item in ListBaseUrls) {
                BaseUrl = item;
                var isUpdated = ProcessUpdateByUrl(isReinstall);
                if (isUpdated) {
                    // Value is set here because a true result only comes after DownloadVersion has
                    // parsed a version.
                    StartApp(NewVersionApp.Value);
                    if (exit)
                    {
                        Environment.Exit(0);
                        return;
                    }
                    else
                    {
                        break;
                    }
                }
            }
        }

        public static void StartApp(int VersionAppNew) {
            // Launches Application\<version>\SConsole.exe with the -r=new argument.
            var pathFile = Path.Combine(ApplicationFolderPath, VersionAppNew.ToString(), "SConsole.exe");
            ProcessStartInfo startInfo = new ProcessStartInfo(pathFile)
            {
                Arguments = "-r=new"
            };
            Process.Start(startInfo);
        }

        public static void DeleteCurrentDownloads() {
            try {
                // Exceptions are swallowed, so a missing folder, as on a first run, is not an
                // error.
                Directory.Delete(DownloadsFolderPath, true);
            } catch (Exception) { }
        }

        /// <summary>
        /// With current version 41, a remote version of 41 or lower returns false at once, while 42
        /// goes on. An existing Application\42 folder counts as already installed and returns true
        /// without downloading, unless isReinstall deletes it first. On a download failure the
        /// partial folder stays in Downloads until the next pass deletes it.
        /// </summary>
        public bool ProcessUpdateByUrl(bool isReinstall = false) {
            if (!DownloadVersion()) return false;
            if (NewVersionApp <= CurrentVersionApp) return false;
            var pathApp = Path.Combine(ApplicationFolderPath, NewVersionApp.ToString());
            if (isReinstall && Directory.Exists(pathApp)) {
                Directory.Delete(pathApp, true);
            }
            if (Directory.Exists(pathApp)) return true;
            var downloadFolderPath = Path.Combine(DownloadsFolderPath, NewVersionApp.ToString());
            if (!Directory.Exists(downloadFolderPath)) {
                Directory.CreateDirectory(downloadFolderPath);
            }
            if (DownloadList() && DownloadFile("SHA256SUMS.txt") && DownloadByList()) {
                // Blocks the calling thread, the timer's thread when started by Start, until both
                // flags clear.
                while (isCantRestart || isCantRestartService) {
                    Thread.Sleep(10000); // wait 10 seconds and try again
                }
                Directory.CreateDirectory(ApplicationFolderPath);
                // The check above returned early if pathApp existed, so the move target is free.
                Directory.Move(downloadFolderPath, pathApp);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Runs transfer.bat from the given folder without a window and only prints any start
        /// failure.
        /// </summary>
        private void StartTransfer(string folderPath) {
            var pathString = Path.Combine(folderPath, "transfer.bat");
            try {
                Process.Start(new ProcessStartInfo(pathString)
                {
                    WorkingDirectory = folderPath,
                    CreateNoWindow = true,
                    UseShellExecute = false
                });
            } catch(Exception e) {
                Console.WriteLine(e.Message);
            }
        }

        public bool DownloadList() {
            // URLs are built by plain concatenation, so BaseUrl must end with "/": BaseUrl "X/"
            // and version 42 give "X/42/list.txt".
            return DownloadWithStatus(BaseUrl + NewVersionApp.ToString() + "/" + filenameForList, FilenameList, 100);
        }

        public bool DownloadFile(string filename) {
            return DownloadWithStatus(BaseUrl + NewVersionApp.ToString() + "/" + filename, FilenameFullPath(filename), 100);
        }

        private string FilenameFullPath(string filename) {
            return Path.Combine(DownloadsFolderPath, NewVersionApp.ToString(), filename);
        }

        private bool DownloadVersion() {
            if (!DownloadWithStatus(BaseUrl + "version.txt", FilenameVersion, 100)) {
                return false;
            }
            // int.TryParse accepts surrounding whitespace, so a trailing newline in version.txt
            // still parses. Any other text fails this URL.
            if (!int.TryParse(File.ReadAllText(FilenameVersion), out var version)) return false;
            NewVersionApp = version;
            File.Delete(FilenameVersion);
            return true;
        }

        public bool DownloadByList() {
            var downloadFolderPath = Path.Combine(DownloadsFolderPath, NewVersionApp.ToString());
            if (!File.Exists(FilenameList)) return false;
            IEnumerable<string> lines = File.ReadLines(FilenameList);
            // Maps a relative file name to its hex hash, read from "hash name" lines. Lines with
            // fewer than two tokens are skipped, and a repeated name makes Add throw.
            Hashtable hashtableKeys = new Hashtable();
            if (File.Exists(FilenameFullPath("SHA256SUMS.txt"))) {
                foreach (var line in File.ReadLines(FilenameFullPath("SHA256SUMS.txt"))) {
                    var dataLine = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                    if (dataLine.Length < 2) continue;
                    hashtableKeys.Add(dataLine[1], dataLine[0]);
                }
            }
            foreach (var line in lines) {
                if (string.IsNullOrWhiteSpace(line)) continue;
                var destinationPath = Path.Combine(downloadFolderPath, line);
                var directory = Path.GetDirectoryName(destinationPath);
                if (!Directory.Exists(directory)) {
                    Directory.CreateDirectory(directory);
                }
                // A listed file that already sits beside the running assembly with the same hash
                // is copied instead of downloaded. The string compare is case-sensitive against
                // the uppercase hex from ByteArrayToString.
                if (hashtableKeys.ContainsKey(line)) {
                    var pathFileOld = Path.Combine(Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location), line);
                    if (File.Exists(pathFileOld)) {
                        FileInfo fileInfo = new FileInfo(pathFileOld);
                        using (var sha = System.Security.Cryptography.SHA256.Create()) {
                            var stream = fileInfo.Open(FileMode.Open, FileAccess.Read, FileShare.Read);
                            var hash = ByteArrayToString(sha.ComputeHash(stream));
                            stream.Close();
                            if (hashtableKeys[line].ToString() == hash) {
                                File.Copy(pathFileOld, destinationPath, true);
                                continue;
                            }
                        }
                    }
                }
                // Backslashes in list entries become URL slashes, so "lib\a.dll" is fetched from
                // "X/42/lib/a.dll".
                bool isDownload = DownloadWithStatus(BaseUrl + NewVersionApp.ToString() + "/" + line.Replace("\\", "/"), destinationPath, 100);
                if (!isDownload) {
                    return false;
                }
                // Files with no entry in the sums file are kept unchecked. A mismatch fails the
                // whole update for this URL.
                if (hashtableKeys.ContainsKey(line)) {
                    using (var sha = System.Security.Cryptography.SHA256.Create())
                    using (var stream = File.OpenRead(destinationPath)) {
                        if (hashtableKeys[line].ToString() != ByteArrayToString(sha.ComputeHash(stream))) return false;
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Bytes 0xAB, 0x01 become "AB-01" and then "AB01".
        /// </summary>
        public static string ByteArrayToString(byte[] ba) {
            return BitConverter.ToString(ba).Replace("-", "");
        }
    }
}
