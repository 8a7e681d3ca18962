/*
 * Makes sure the runtime components under the user's AppData "torsavia" folder are present and
 * complete. CheckCef takes a manifest from the plugin config. If the cef folder is missing, it
 * installs the whole archive through a temp folder. Otherwise it gathers missing, empty or
 * out-of-date files, force-kills the "danmu-server" process, downloads each of those files again
 * and restarts the process. CheckRuntime installs four fixed dependency archives whenever their
 * folder is missing or empty. All file work goes through IDownloadService, and process killing
 * goes through IAppHelper.RunCmd. CheckCef reports failures as user-facing messages in its out
 * parameter.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Calabash.Common;
using torsavia.Abstract;

namespace torsavia.Service
{
    [Inject(LifetimeType.Singleton)]
    public class CheckService : ICheckService
    {
        private readonly ILogger logger;
        private readonly IAppHelper appHelper;
        private readonly IDownloadService downloadService;
        private readonly IPluginConfigService pluginConfigService;
        /// <summary>
        /// Root of every path in this class: %AppData%\torsavia.
        /// </summary>
        private string hostPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "torsavia");

        public CheckService(ILoggerProvider loggerProvider, IAppHelper appHelper, IDownloadService downloadService, IPluginConfigService pluginConfigService)
        {
            logger = loggerProvider.GetLogger(GetType().Name);
            this.appHelper = appHelper;
            this.downloadService = downloadService;
            this.pluginConfigService = pluginConfigService;
        }

        /// <summary>
        /// Returns true when cef was installed or its files were checked and repaired; on false,
        /// errors holds a message meant to be shown to the user.
        /// </summary>
        public bool CheckCef(out string errors)
        {
            errors = "";
            try
            {
                // The out list names files whose hash must match the manifest; a null config means
                // nothing can be checked or downloaded.
                var configObj = pluginConfigService.GetCefConfig(out var cefRequireRelaunchProcess);
                if (configObj == null)
                {
                    logger.Debug($"PluginConfigService.GetCefConfig is NULL!");
                    errors = "弹幕相关模块更新失败，请检查网络连接，例如关闭加速器、代理等";
                    return false;
                }

                if (!(configObj is ZipFileModel cefConfig))
                {
                    logger.Debug($"CefConfig as ZipFileModel is NULL!");
                    errors = "弹幕相关模块更新失败，请检查网络连接，例如关闭加速器、代理等";
                    return false;
                }

                // Whether this directory exists decides between a full install and the per-file
                // repair path; an existing but empty directory goes to the repair path.
                var cefPath = Path.Combine(hostPath, "runtime", "cef", "64bit");
                if (!Directory.Exists(cefPath))
                {
                    var url = cefConfig.Zip.Url;
                    // Scratch folder for the download and unzip; it is cleared on every exit path
                    // of the install branch.
                    var dir = Path.Combine(hostPath, "temp", "cef");
                    var zipPath = Path.Combine(dir, "64bit.zip");
                    var unzipPath = Path.Combine(dir, "64bit");

                    logger.Debug($"CheckCef cef path:{cefPath} don't exists, download {url}");

                    if (!downloadService.CreateNewDirectory(dir))
                    {
                        //Create Directory Fail
                        errors = "弹幕相关模块更新失败，请检查安全软件是否误阻止，如360、WindowsDefender，同时请以管理员权限重启OBS";
                        return false;
                    }

                    if (!downloadService.DownloadFile(url, zipPath))
                    {
                        logger.Error($"CheckCef Download {url} Failure!");
                        downloadService.ClearFile(dir);
                        errors = "弹幕相关模块更新失败，请检查网络连接，例如关闭加速器、代理等";
                        return false;
                    }

                    if (!downloadService.UnzipFile(zipPath, unzipPath))
                    {
                        logger.Error($"CheckCef Unzip {zipPath} Failure!");
                        downloadService.ClearFile(dir);
                        errors = "弹幕相关模块更新失败，请检查安全软件是否误阻止，如360、WindowsDefender，同时请以管理员权限重启OBS";
                        return false;
                    }

                    var fileInfoList = downloadService.ListAllFiles(unzipPath);
                    // Only counts are compared, not names or hashes; for example, a manifest of
                    // 120 entries against 119 unzipped files fails here.
                    if (fileInfoList.Count != cefConfig.Manifest.Count)
                    {
                        logger.Error($"CheckCef cloud files count:{cefConfig.Manifest.Count}, unzip files count:{fileInfoList.Count}");
                        downloadService.ClearFile(unzipPath);
                        errors = "弹幕相关模块更新失败，请检查安全软件是否误阻止，如360、WindowsDefender，同时请以管理员权限重启OBS";
                        return false;
                    }

                    if (!downloadService.CopyFile(unzipPath, cefPath))
                    {
                        logger.Error($"CheckCef Copy {unzipPath} Files Failure!");
                        downloadService.ClearFile(dir);
                        errors = "弹幕相关模块更新失败，请检查安全软件是否误阻止，如360、WindowsDefender，同时请以管理员权限重启OBS";
                        return false;
                    }
                    // Temp files are removed only after the copy into cefPath has succeeded.
                    downloadService.ClearFile(dir);
                    return true;
                }
                else
                {
                    //check local cef files
                    var localFileInfos = downloadService.ListAllFiles(cefPath);
                    logger.Debug($"CheckCef Local Cef Files Count:{localFileInfos.Count}, Cloud Cef Files Count:{cefConfig.Manifest.Count}");

                    //abnormal files
                    HashSet<string> abnormalFileList = new HashSet<string>();

                    //Cloud Files Missed check
                    Parallel.ForEach(cefConfig.Manifest, x =>
                    {
                        // Manifest keys are paths relative to cefPath. The loop runs in parallel,
                        // so every add to the shared set is locked.
                        var localFileName = x.Key;
                        // Keys that resolve outside cefPath, such as ones containing "..", are
                        // logged and skipped rather than checked.
                        if (!TryGetPathInside(cefPath, localFileName, out var localfilePath))
                        {
                            logger.Error($"CheckCef Cloud File Path Is Outside Cef Path:{localFileName}");
                            return;
                        }
                        var localFileInfo = new FileInfo(localfilePath);
                        if (!localFileInfo.Exists)
                        {
                            logger.Debug($"CheckCef Local Cef Files don't Exist:{localFileName}, Need Download!");
                            lock (abnormalFileList)
                            {
                                abnormalFileList.Add(localFileName);
                            }
                        }
                    });

                    //Local Files length == 0 check
                    Parallel.ForEach(localFileInfos, x =>
                    {
                        //if local file lenth == 0, may be happened file lost
                        if (x.Length == 0)
                        {
                            // Strips cefPath plus one separator to get a manifest-style key; for
                            // example "...\64bit\libcef.dll" becomes "libcef.dll". This assumes
                            // ListAllFiles returns full names that begin with cefPath exactly as
                            // written.
                            var tempCefPath = x.FullName.Substring(cefPath.Length + 1);
                            var hint = $"CheckCef Local Cef File:{tempCefPath} Length = 0, ";
                            // Empty files that the manifest does not list are only logged, since
                            // there is nowhere to download them from.
                            if (cefConfig.Manifest.ContainsKey(tempCefPath))
                            {
                                hint += "Is A Cloud File, Need Download!";
                                logger.Debug(hint);
                                lock (abnormalFileList)
                                {
                                    abnormalFileList.Add(tempCefPath);
                                }
                            }
                            else
                            {
                                hint += "Is Not A Cloud File, Don't Need Download.";
                                logger.Debug(hint);
                            }
                        }
                    });

                    //check cef.txt file
                    if (cefRequireRelaunchProcess != null)
                    {
                        // List.ForEach runs sequentially, so this add does not need the lock used
                        // in the parallel loops above.
                        cefRequireRelaunchProcess.ForEach(fileName =>
                        {
                            if (cefConfig.Manifest.ContainsKey(fileName))
                            {
                                //From cloud config cef.txt
                                var cloudFileHash = cefConfig.Manifest[fileName].Hash;

                                //Cal local cef file hash
                                //From %appdata%/torsavia/runtime/cef
                                if (!TryGetPathInside(cefPath, fileName, out var filePath))
                                {
                                    logger.Error($"CheckCef Update File Path Is Outside Cef Path:{fileName}");
                                    return;
                                }
                                var localFileHash = downloadService.GetFileHash(filePath);
                                // A plain string comparison, so GetFileHash must return the same
                                // format and case as the manifest's Hash values.
                                if (localFileHash != cloudFileHash)
                                {
                                    logger.Debug($"CheckCef Update File:{fileName}, Cloud FileHash:{cloudFileHash}, Local FileHash:{localFileHash}");
                                    abnormalFileList.Add(fileName);
                                }
                            }
                            else
                            {
                                logger.Debug($"CheckCef Update File:{fileName}, Cloud File Don't Exist!");
                            }
                        });
                    }

                    // Names of processes that may hold cef files open; they must be stopped before
                    // those files can be overwritten.
                    var processName = new List<string>()
                    {
                        "danmu-server",
                    };
                    //if process kill, we need restart it.
                    var processPath = new List<string>();

                    if (abnormalFileList.Any())
                    {
                        logger.Debug($"CheckCef Local Cef Files Exist {abnormalFileList.Count} Abnormal Files, Start Kill Process");
                        //Kill Process
                        processName.ForEach(x =>
                        {
                            // Only the first process found with each name is handled.
                            var process = Process.GetProcessesByName(x).FirstOrDefault();
                            if (process != null)
                            {
                                logger.Debug($"CheckCef Get Process Name:{process.ProcessName} Id:{process.Id}, Try Kill");
                                try
                                {
                                    //must get main module path before kill
                                    // please see: https://github.com/dotnet/runtime/issues/35599
                                    processPath.Add(process.MainModule.FileName);
                                    //Kill Process
                                    logger.Debug($"CheckCef Run CMD To Kill Process Id:{process.Id}");
                                    // taskkill /f /t forcibly ends the process together with its
                                    // child processes. RunCmd with false asks for no elevation, so
                                    // this can only kill what the current rights allow.
                                    var args = new List<string>() { "taskkill", "/f", "/t", "/pid"};
                                    args.Add(process.Id.ToString());
                                    var errorMsg = "";
                                    var exitCode = appHelper.RunCmd(args, false, out errorMsg);
                                    logger.Debug($"CheckCef Run CMD Kill Process Exit Code:{exitCode} Errors:{errorMsg}");
                                    // The pause and the second lookup only feed the log; the code
                                    // carries on whether or not the kill worked.
                                    Thread.Sleep(1000);
                                    process = Process.GetProcessesByName(x).FirstOrDefault();
                                    logger.Debug($"CheckCef Kill Process:{x} {(process == null ? "Success" : "Fail")}!");
                                }
                                catch (Exception e)
                                {
                                    logger.Error($"CheckCef Kill Process:{x} Exception:{e.Message}");
                                }
                            }
                        });
                    }
                    else
                    {
                        logger.Debug($"CheckCef Local Cef Files Exist 0 Abnormal Files, Don't Nedd Kill Process");
                    }

                    if (abnormalFileList.Any())
                    {
                        logger.Debug($"CheckCef Local Cef Files Exist {abnormalFileList.Count} Abnormal Files, Start Download Files");
                        // Downloads run one at a time. The first failure returns false at once,
                        // skipping the remaining files and the restart of any killed process.
                        foreach (var item in abnormalFileList)
                        {
                            if (cefConfig.Manifest.ContainsKey(item))
                            {
                                var cloudFileUrl = cefConfig.Manifest[item].Url;
                                if (!TryGetPathInside(cefPath, item, out var filePath))
                                {
                                    logger.Error($"CheckCef Download File Path Is Outside Cef Path:{item}");
                                    errors = "弹幕相关模块更新失败，请检查网络连接，例如关闭加速器、代理等";
                                    return false;
                                }
                                if (!downloadService.DownloadFile(cloudFileUrl, filePath))
                                {
                                    logger.Error($"CheckCef Download File:{cloudFileUrl} Fail!");
                                    errors = "弹幕相关模块更新失败，请检查网络连接，例如关闭加速器、代理等";
                                    return false;
                                }
                            }
                            else
                            {
                                logger.Debug($"CheckCef Download File:{item}, Cloud File Don't Exist!");
                            }
                        }
                    }
                    else
                    {
                        logger.Debug($"CheckCef Local Cef Files Exist 0 Abnormal Files, Don't Need Download Files");
                    }

                    if (processPath.Any())
                    {
                        logger.Debug($"CheckCef Exist {processPath.Count} Process Be Killed, Start Restart Process");
                        foreach (var file in processPath)
                        {
                            logger.Debug($"CheckCef Try Restart Process:{file} UseShellExecute:false");
                            var fileInfo = new FileInfo(file);
                            // Restarts each killed executable from its own folder with no
                            // arguments and without shell execution.
                            downloadService.StartExe(fileInfo.DirectoryName, fileInfo.Name, "", false);
                        }
                    }
                    else
                    {
                        logger.Debug("CheckCef Exist 0 Process Be Killed, Don't Need Restart Process");
                    }

                    return true;
                }
            }
            catch (Exception e)
            {
                logger.Error("CheckCef exception: " + e.Message);
                errors = "弹幕相关模块更新失败，请检查安全软件是否误阻止，如360、WindowsDefender，同时请以管理员权限重启OBS";
                return false;
            }
        }

        /// <summary>
        /// Resolves relativePath against basePath and reports whether the result stays inside it.
        /// The trailing separator stops a sibling such as "64bitX" from matching base "64bit". For
        /// example, "..\x.dll" resolves outside and returns false, while a null path resolves to
        /// the root itself and returns true. The comparison ignores case, as Windows paths do.
        /// </summary>
        private static bool TryGetPathInside(string basePath, string relativePath, out string fullPath)
        {
            var root = Path.GetFullPath(basePath);
            if (!root.EndsWith(Path.DirectorySeparatorChar.ToString()))
            {
                root += Path.DirectorySeparatorChar;
            }
            fullPath = Path.GetFullPath(Path.Combine(root, relativePath ?? ""));
            return fullPath.StartsWith(root, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Returns false at the first failed download, unzip or copy; unlike CheckCef it gives no
        /// message to the caller.
        /// </summary>
        public bool CheckRuntime()
        {
            var tempPath = Path.Combine(hostPath, "temp", "runtime");
            downloadService.CreateNewDirectory(tempPath);
            var cloudHost = "https://download.runtime-host.example/torsavia/runtime";
            // Each tuple is (component, architecture, archive URL) and installs into
            // runtime\component\architecture.
            List<(string, string, string)> dependencies = new List<(string, string, string)>() {
                ("deps", "32bit", $"{cloudHost}/deps/32bit.zip"),
                ("deps", "64bit", $"{cloudHost}/deps/64bit.zip"),
                ("dotnet", "32bit", $"{cloudHost}/dotnet/32bit.zip"),
                ("dotnet", "64bit", $"{cloudHost}/dotnet/64bit.zip")
            };

            foreach (var item in dependencies)
            {
                var name = item.Item1;
                var arch = item.Item2;
                var runtimePath = Path.Combine(hostPath, "runtime", name, arch);
                var fileInfoList = downloadService.ListAllFiles(runtimePath);
                // A missing or empty folder triggers a download; a folder with at least one file
                // is accepted without any further check.
                if (!Directory.Exists(runtimePath) || !fileInfoList.Any())
                {
                    var url = item.Item3;
                    var dir = Path.Combine(tempPath, name);
                    var zipPath = Path.Combine(dir, arch + ".zip");
                    var unzipPath = Path.Combine(dir, arch);

                    logger.Debug($"CheckRuntime runtime path:{runtimePath} don't exists, download {url}");

                    downloadService.CreateNewDirectory(dir);
                    if (!downloadService.DownloadFile(url, zipPath))
                    {
                        logger.Error($"CheckRuntime Download {url} Failure!");
                        // Clears the whole temp runtime folder, including anything left there by
                        // components already handled.
                        downloadService.ClearFile(tempPath);
                        return false;
                    }

                    if (!downloadService.UnzipFile(zipPath, unzipPath))
                    {
                        logger.Error($"CheckRuntime Unzip {zipPath} Failure!");
                        downloadService.ClearFile(tempPath);
                        return false;
                    }

                    // Each archive must contain a top-level folder named after its architecture;
                    // for example, 64bit.zip unzips to dir\64bit\64bit, and that inner folder is
                    // what gets copied.
                    var mainPath = Path.Combine(unzipPath, arch);
                    if (!downloadService.CopyFile(mainPath, runtimePath))
                    {
                        logger.Error($"CheckRuntime Copy {mainPath} Files Failure!");
                        downloadService.ClearFile(tempPath);
                        return false;
                    }
                }
            }

            // The temp folder is removed only after all four components are in place.
            downloadService.ClearFile(tempPath);
            return true;
        }
    }
}
