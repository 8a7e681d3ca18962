/*
 * Keeps a local daemon install in step with a remotely published description of a zip package and
 * its contents. The constructor starts a background fetch that fills the zip definition and a
 * per-file manifest of hashes, then signals an event. The public check and download methods block
 * on that event before reading the manifest. Downloading kills running daemon processes, empties
 * the install folder, then downloads, verifies, unzips and copies the package, removing temporary
 * files on every exit after the download starts.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Security.Cryptography;
using System.Threading.Tasks;
using torsavia.Abstract;
using Calabash.Common;
using Process = System.Diagnostics.Process;
using System.Threading;

namespace torsavia.Service
{
    /// <summary>
    /// Registered as a singleton, so the configuration fetch started by the constructor runs once
    /// and every caller shares its result.
    /// </summary>
    [Inject(LifetimeType.Singleton)]
    public class DaemonDownloadService : IDaemonDownloadService
    {
        private readonly ILogger logger;
        private readonly IMessageBus messageBus;
        private readonly INetworkConfiguration networkConfig;
        private readonly INetworkService networkService;
        private readonly IDownloadService downloadService;

        /// <summary>
        /// Install folder under the user's roaming application data; both the state check and the
        /// copy target use it.
        /// </summary>
        internal static readonly string DAEMON_PATH = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "torsavia", "app", "daemon");
        /// <summary>
        /// Filled by the background fetch and replaced with a fresh instance if that fetch throws;
        /// readers must wait on daemonConfigReady first.
        /// </summary>
        ZipFileModel daemonZip = new ZipFileModel();
        /// <summary>
        /// Manual-reset and never reset here, so once the fetch finishes (or fails) every later
        /// WaitOne returns immediately.
        /// </summary>
        private ManualResetEvent daemonConfigReady = new ManualResetEvent(false);

        public DaemonDownloadService(ILoggerProvider loggerProvider, IMessageBus messageBus, INetworkConfiguration networkConfig, INetworkService networkService, IDownloadService downloadService)
        {
            this.logger = loggerProvider.GetLogger("DaemonDownloadService");

            this.messageBus = messageBus;
            this.networkConfig = networkConfig;
            this.networkService = networkService;
            this.downloadService = downloadService;
            // Returns at once; the manifest becomes usable only when daemonConfigReady is set.
            InitConfig();
        }

        private void InitConfig()
        {
            Task.Run(() =>
            {
                try
                {
                    var url = networkConfig.DaemonConfig;
                    using (var httpClient = networkService.CreateHttpClient())
                    {
                        // Blocking on Result is contained in the pool thread started by Task.Run,
                        // so the constructor itself does not wait.
                        var response = httpClient.GetAsync(url).Result;
                        if (response.IsSuccessStatusCode)
                        {
                            var jsonString = response.Content.ReadAsStringAsync().Result;
                            var daemonConfigJson = JObject.Parse(jsonString);
                            var version = daemonConfigJson["version"].Value<string>();
                            var core = daemonConfigJson["core"];

                            // 从配置文件得到zip文件定义
                            var zip = core["zip"];
                            // A missing "zip", "url" or "hash" key throws here and lands in the
                            // catch, which resets daemonZip.
                            daemonZip.Zip.Url = zip["url"].Value<string>();
                            daemonZip.Zip.Hash = zip["hash"].Value<string>();

                            // 从配置文件得到zip内的manifest文件定义
                            var manifest = core["manifest"];
                            foreach (var item in manifest)
                            {
                                // Each child of "manifest" is a property whose name is the file
                                // name, for example "daemon.exe", used as the dictionary key.
                                var filename = item.ToObject<JProperty>().Name;
                                var url2 = manifest[filename]["url"].Value<string>();
                                var hash = manifest[filename]["hash"].Value<string>();

                                FileModel file = new FileModel()
                                {
                                    Url = url2,
                                    Hash = hash
                                };
                                // Add throws on a repeated file name, which also routes to the
                                // catch and discards any entries gathered so far.
                                daemonZip.Manifest.Add(filename, file);
                            }
                        }
                        // Also reached when the status code is not a success, so waiters are
                        // released with daemonZip left as it was.
                        daemonConfigReady.Set();
                    }
                }
                catch (Exception ex)
                {
                    var errorMsg = "InitDaemonConfig Exception：" + ex.Message;
                    logger.Error(errorMsg);
                    daemonZip = new ZipFileModel();
                    // Signalling on failure stops IsDaemonRightState and DownloadDaemon from
                    // blocking forever.
                    daemonConfigReady.Set();
                }
            });

        }

        //判断对应目录的daemon中的文件是否符合读取.json得到的要求
        public bool IsDaemonRightState()
        {
            // The folder and file checks come before the wait, so a missing install returns false
            // without waiting for the configuration.
            var daemonDirectory = new DirectoryInfo(DAEMON_PATH);
            if (daemonDirectory == null || daemonDirectory.Exists == false)
                return false;
            var localDaemonAllFiles = downloadService.ListAllFiles(DAEMON_PATH);
            if (localDaemonAllFiles == null || localDaemonAllFiles.Count == 0)
                return false;

            daemonConfigReady.WaitOne();
            var fileList = daemonZip.Manifest;
            List<FileInfo> persionDaemonList = new List<FileInfo>();
            foreach (var file in localDaemonAllFiles)
            {
                // Matching is by bare file name, so a file in any subfolder that ListAllFiles
                // returns counts if its name is in the manifest.
                if (fileList.ContainsKey(file.Name))
                    persionDaemonList.Add(file);
            }
            // Example: a manifest of three names with only two found locally gives 2 < 3 and
            // returns false.
            if (persionDaemonList.Count < fileList.Count)
                return false;
            foreach (var file in persionDaemonList)
            {
                var fileHash = fileList[file.Name].Hash;
                // Compares strings exactly, so the manifest hashes must use the same format and
                // letter case as GetFileHash produces.
                if (downloadService.GetFileHash(file.FullName) != fileHash)
                    return false;
            }

            return true;
        }

        //下载daemonZip至对应目录下，要求下载完毕后，对应目录下的解压后文件数量及hash需要符合要求
        public bool DownloadDaemon()
        {
            // The zip URL, zip hash and manifest are read below, so the background fetch must
            // finish first.
            daemonConfigReady.WaitOne();
            var tempDirectoryPath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "torsavia", "temp", "daemon");
            DirectoryInfo folder = new DirectoryInfo(tempDirectoryPath);
            if (folder == null || !folder.Exists)
            {
                folder.Create();
                File.SetAttributes(tempDirectoryPath, FileAttributes.Normal);
            }
            folder = new DirectoryInfo(DAEMON_PATH);
            if (folder == null || !folder.Exists)
            {
                folder.Create();
                File.SetAttributes(DAEMON_PATH, FileAttributes.Normal);
            }

            // The processes are killed before clearing because running executables in the folder
            // could not be deleted.
            if (!KillDaemonProcess())
            {
                logger.Error("Kill daemon进程失败！");
                return false;
            }

            // The old install is removed before the download, so any later failure leaves the
            // daemon folder empty and IsDaemonRightState then returns false.
            if (!ClearDaemonFiles())
            {
                logger.Error("清理daemon文件失败！");
                return false;
            }

            //下载文件
            var url = daemonZip.Zip.Url;
            // The zip and its unzip folder share the stem "files", which lets ClearTempFile delete
            // both from path2 alone.
            var path = Path.Combine(tempDirectoryPath, "files.zip");
            var path2 = Path.Combine(tempDirectoryPath, "files");
            if (!downloadService.DownloadFile(url, path))
            {
                logger.Error("下载daemon zip文件失败！");
                ClearTempFile(path2);
                return false;
            }

            var Hash = daemonZip.Zip.Hash;
            // The whole archive is checked against the published hash before it is unzipped.
            if (downloadService.GetFileHash(path) != Hash)//哈希验证不通过！
            {
                logger.Error("下载的daemon zip文件hash值与json文件中的zip hash值不一致！");
                ClearTempFile(path2);
                return false;
            }
            if (!downloadService.UnzipFile(path, path2))
            {
                logger.Error("解压daemon zip文件失败！");
                ClearTempFile(path2);
                return false;
            }

            var fileList = downloadService.ListAllFiles(path2);
            if (fileList == null || fileList.Count == 0)
            {
                logger.Error("获取本地daemon zip文件解压后的文件失败！");
                ClearTempFile(path2);
                return false;
            }
            var zipFileList = daemonZip.Manifest;
            List<FileInfo> temp = new List<FileInfo>();
            foreach (var file in fileList)
            {
                if (zipFileList.ContainsKey(file.Name))
                    temp.Add(file);
            }
            // Extra files in the archive are allowed; only missing manifest names cause a failure.
            if (temp.Count < zipFileList.Count)//文件数量不够
            {
                logger.Error("下载至本地daemon zip文件中的文件数量与json文件中的zip中文件数量不一致！");
                ClearTempFile(path2);
                return false;
            }
            foreach (var file in temp)
            {
                var fileHash = zipFileList[file.Name].Hash;
                if (downloadService.GetFileHash(file.FullName) != fileHash)
                {
                    logger.Error("下载至本地daemon zip中的文件的hash值与json文件zip中的文件的hash值不一致！");
                    ClearTempFile(path2);
                    return false;
                }
            }
            // The install folder is written only after the archive hash, the file count and every
            // file hash have passed.
            if (!downloadService.CopyFile(path2, DAEMON_PATH))
            {
                logger.Error("拷贝解压后的daemon zip中的文件失败！");
                ClearTempFile(path2);
                return false;
            }
            // Temporary files are also removed on success, so the temp folder holds nothing
            // between calls.
            ClearTempFile(path2);
            return true;
        }

        /// <summary>
        /// Ends the daemon and its browser subprocess when they run from the install folder,
        /// matching on full executable path.
        /// </summary>
        private bool KillDaemonProcess()
        {
            try
            {
                // Both the target paths and each process path are lowercased, so the path
                // comparison ignores case.
                var daemonPath = Path.Combine(DAEMON_PATH, "daemon.exe").ToLower();
                var browserPath = Path.Combine(DAEMON_PATH, "Calabash.JavascriptEngine.BrowserSubproces.exe").ToLower();
                List<string> nameList = new List<string>();
                nameList.Add(daemonPath);
                nameList.Add(browserPath);
                var ps = Process.GetProcesses();
                List<Process> processes = new List<Process>();
                foreach (var p in ps)
                {
                    try
                    {
                        // Reading MainModule can throw for processes this one cannot inspect;
                        // those are skipped by the empty catch.
                        var path = p.MainModule.FileName.ToLower();
                        if (nameList.Contains(path))
                            processes.Add(p);
                    }
                    catch
                    {
                    }
                }
                // Kill only starts the termination; the files are deleted after the process is gone.
                processes.ForEach(p => { p.Kill(); p.WaitForExit(); });

                // Also true when no matching process was running.
                return true;
            }
            catch (Exception ex)
            {
                logger.Error("KillDaemonProcess exception:" + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Deletes every top-level entry of the install folder, with subfolders removed
        /// recursively, but keeps the folder itself.
        /// </summary>
        private bool ClearDaemonFiles()
        {
            try
            {
                DirectoryInfo folder = new DirectoryInfo(DAEMON_PATH);
                foreach (FileSystemInfo file in folder.GetFileSystemInfos())
                {
                    if (file is DirectoryInfo)
                    {
                        DirectoryInfo subFolder = new DirectoryInfo(file.FullName);
                        subFolder.Delete(true);
                    }
                    else
                        File.Delete(file.FullName);
                }

                // An exception partway through returns false with some entries already deleted.
                return true;
            }
            catch (Exception ex)
            {
                logger.Error("ClearDaemonFiles exception:" + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Example: ".../temp/daemon/files" clears ".../temp/daemon/files.zip" and then the
        /// ".../temp/daemon/files" unzip folder.
        /// </summary>
        private void ClearTempFile(string fileUnzipPath)
        {
            downloadService.ClearFile(fileUnzipPath + ".zip");
            downloadService.ClearFile(fileUnzipPath);
        }
    }
}
