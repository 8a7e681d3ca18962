/*
 * Finds, installs and launches the desktop program that belongs to a plugin. Configs are fetched
 * per plugin id from an HTTPS host.json and cached in softwareConfigDict. IsSoftwareInstalled
 * reads the registry key named in the config to find the installed executable and stores that
 * path, which StartSoftware needs before it can launch anything. InstallSoftware checks
 * prerequisites, downloads the installer into a temp folder under the user's application data,
 * verifies its hash, copies it into a software folder and starts it; each failure returns false
 * with a user-facing message in errors.
 */
using Calabash.Common;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using Microsoft.Win32;
using System.Security.Cryptography;
using System.Threading;
using torsavia.Abstract;

namespace torsavia.Service
{
    [Inject(LifetimeType.Singleton)]
    public class SoftwareInstallService: ISoftwareInstallService
    {
        readonly ILogger logger;
        /// <summary>
        /// Cache of configs by plugin id; an entry gets InstalledPath only after
        /// IsSoftwareInstalled succeeds for it.
        /// </summary>
        Dictionary<string, SoftwareConfig> softwareConfigDict=new Dictionary<string, SoftwareConfig>();
        readonly IDownloadService downloadService;
        readonly ICheckService checkService;
        readonly INetworkService networkService;
        readonly IAppHelper appHelper;
        readonly IAppConfig appConfig;
        /// <summary>
        /// Root for both working folders: for example, plugin p1 uses
        /// &lt;ApplicationData&gt;\torsavia\temp\p1 while downloading and
        /// &lt;ApplicationData&gt;\torsavia\software\p1 once installed.
        /// </summary>
        string hostPath= Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "torsavia");
        public SoftwareInstallService(ILoggerProvider loggerProvider, IDownloadService downloadService, ICheckService checkService, INetworkService networkService, IAppHelper appHelper, IAppConfig appConfig)
        {
            this.logger = loggerProvider.GetLogger(GetType().Name);
            
            this.downloadService = downloadService;
            this.checkService = checkService;
            this.networkService = networkService;
            this.appHelper = appHelper;
            this.appConfig = appConfig;
        }

        public bool IsSoftwareInstalled(string pluginId)
        {
            try
            {
                softwareConfigDict.TryGetValue(pluginId, out var config);
                if (config == null)
                {
                    // A cache miss triggers a blocking network fetch of host.json.
                    config = GetSoftwareConfig(pluginId);
                }
                if (config == null)
                {
                    return false;
                }
                var regedit = "";
                // OpenSubKey returns null for a missing key, and the ?. operator turns that into a
                // null path and a false result. The value read with an empty name is the key's
                // default value, which is taken as the executable path.
                using (RegistryKey regKey = Registry.LocalMachine.OpenSubKey(config.Regedit))
                {
                    regedit = regKey?.GetValue("") as string;
                }
                logger.Debug("registry "+pluginId+" install path:" + regedit);
                if (string.IsNullOrEmpty(regedit))
                {
                    return false;
                }
                if (!File.Exists(regedit))
                {
                    logger.Debug("file " + regedit + " don't exists!");
                    return false;
                }
                // Storing the path here is what later lets StartSoftware launch the program.
                config.InstalledPath = regedit;
                softwareConfigDict[pluginId] = config;
                return true;
            }
            catch(Exception ex)
            {
                // Any exception during the check counts as not installed.
                logger.Error("IsSoftwareInstalled Exception：" + ex.Message);
                return false;
            }
        }
        public void StartSoftware(string pluginId,bool needParas=false)
        {
            softwareConfigDict.TryGetValue(pluginId, out var config);
            // A config fetched from the server has no InstalledPath until IsSoftwareInstalled finds it.
            if (config == null || string.IsNullOrEmpty(config.InstalledPath))
            {
                return;
            }
            var fi = new FileInfo(config.InstalledPath);
            var commands = "";
            // The debug flag is passed only when the app runs in debug mode and the caller asks
            // for parameters.
            if (appHelper.IsDebugModel&&needParas)
            {
                commands = "--debug=true";
            }
            // The path is split into directory and file name; for example, C:\Apps\tool.exe
            // becomes C:\Apps and tool.exe.
            downloadService.StartExe(fi.DirectoryName,fi.Name, commands);
        }

        public bool InstallSoftware(string pluginId,bool isNeedDanmuServer,bool needParas, out string errors)
        {
            // errors starts empty so it stays empty on success; each failure path sets it, most of
            // them through GetErrorTip.
            errors = "";
            softwareConfigDict.TryGetValue(pluginId, out var config);
            if (config == null)
            {
                config = GetSoftwareConfig(pluginId);
            }
            if (config == null)
            {
                errors = GetErrorTip("服务器未发现当前软件，请检查网络");
                return false;
            }
            // The CheckCef prerequisite applies only when isNeedDanmuServer is set; its own
            // message is then wrapped with the help suffix.
            if (isNeedDanmuServer)
            {
                if (!checkService.CheckCef(out errors))
                {
                    errors = GetErrorTip(errors);
                    return false;
                }
            }
            if (!checkService.CheckRuntime())
            {
                errors = GetErrorTip("OBS运行环境更新失败，请检查网络");
                return false;
            }
            // Temp and install folders are per plugin id, so installs for different plugins do not
            // share files.
            var tempDir = Path.Combine(hostPath, "temp", pluginId);
            if (!downloadService.CreateNewDirectory(tempDir))
            {
                errors = GetErrorTip("插件安装失败，请检查安全软件是否误阻止，如360、WindowsDefender，同时请以管理员权限重启OBS");
                return false;
            }
            // The installer keeps the file name taken from the first property of host.json.
            var tempExe = Path.Combine(tempDir, config.Name);
            var installDir = Path.Combine(hostPath, "software", pluginId);
            if (!downloadService.DownloadFile(config.Url,tempExe))
            {
                downloadService.ClearFile(tempDir);
                errors = GetErrorTip("软件安装文件下载失败，请检查网络");
                return false;
            }

            // config.Hash is lower-cased when parsed and the computed hash is lower-cased here, so
            // the comparison ignores hex letter case.
            var exeHash=downloadService.GetFileHash(tempExe).ToLower();
            if (exeHash != config.Hash)
            {
                downloadService.ClearFile(tempDir);
                logger.Error($"{config.Url}-Hash:{config.Hash}, {tempExe}-Hash:{exeHash}");
                errors = GetErrorTip("下载到本机的exe文件与服务器的exe文件Hash校验不一致，请检查网络");
                return false;
            }
            // CopyFile moves the verified download from the temp folder into installDir; on
            // failure, both folders are passed to ClearFile.
            if (!downloadService.CopyFile(tempDir, installDir))
            {
                downloadService.ClearFile(tempDir);
                downloadService.ClearFile(installDir);
                errors = "拷贝下载到本机中的文件失败，请检查是否有OBS进程占用";
                return false;
            }
            // The temp folder is cleared on success as well. The program is then started from
            // installDir under the same debug-flag rule as StartSoftware.
            downloadService.ClearFile(tempDir);
            var commands = "";
            if (appHelper.IsDebugModel && needParas)
            {
                commands = "--debug=true";
            }
            downloadService.StartExe(installDir,config.Name,commands);
            return true;
        }
        /// <summary>
        /// 到服务器下载配置文件
        /// </summary>
        SoftwareConfig GetSoftwareConfig(string pluginId)
        {
            try
            {
                // The URL is built from the plugin id, so each plugin has its own host.json.
                var hostJsonUrl = $"https://settings.software-host.example/{pluginId}/host.json";
                using (HttpClient httpClient = networkService.CreateHttpClient())
                {
                    // .Result blocks the calling thread until the response arrives, so callers
                    // wait for the network here.
                    var result = httpClient.GetAsync(hostJsonUrl).Result;
                    if (result.IsSuccessStatusCode)
                    {
                        var jsonObj = JObject.Parse(result.Content.ReadAsStringAsync().Result);
                        // host.json must hold a top-level property whose name is the installer
                        // file name and whose value has url, hash, size and regedit; only the
                        // first property is read. Example: {"setup.exe": {"url": ..., "hash":
                        // "AB12", ...}} gives Name setup.exe and Hash ab12.
                        var name = jsonObj.First.ToObject<JProperty>().Name;
                        var url = jsonObj[name]["url"].ToString();
                        var hash = jsonObj[name]["hash"].ToString().ToLower();
                        var size = jsonObj[name]["size"].ToString();
                        var regedit = jsonObj[name]["regedit"].ToString();
                        var softwareConfig = new SoftwareConfig() { 
                            Name = name,
                            Url = url,
                            Hash = hash,
                            Size = size,
                            Regedit = regedit
                        };
                        // TryAdd leaves an entry that is already cached in place, yet the freshly
                        // built object is still returned.
                        softwareConfigDict.TryAdd(pluginId,softwareConfig);
                        return softwareConfig;
                    }
                    // A non-success status is logged with its code and yields null.
                    logger.Error($"GetSoftwareConfig Parse {hostJsonUrl} StatusCode:{result.StatusCode}");
                    return null;
                }
            }
            catch(Exception ex)
            {
                // Malformed JSON or a missing key throws here, so those cases also yield null.
                logger.Error("GetSoftwareConfig Exception:" + ex.Message);
                return null;
            }
        }
        /// <summary>
        /// 获取提示
        /// </summary>
        string GetErrorTip(string reason)
        {
            // Appends a fixed help suffix containing the contact value from appConfig to the given
            // reason.
            return reason+"，如需帮助请加QQ群"+ appConfig.QQ + "沟通。";
        }

        /// <summary>
        /// Turns WebClient's event-based download into a blocking call. The completion handler
        /// records any error and signals the AutoResetEvent, and WaitOne blocks until that signal.
        /// </summary>
        bool DownloadFile(string fileUrl, string fileSavedPath)
        {
            try
            {
                var fi = new FileInfo(fileSavedPath);
                var di = fi.Directory;
                if (di == null || !di.Exists)
                {
                    di.Create();
                    File.SetAttributes(di.FullName,FileAttributes.Normal);
                }
                using AutoResetEvent download_result = new AutoResetEvent(false);
                using WebClient wc = new WebClient();
                Exception download_error = null;
                wc.DownloadFileCompleted += (o, e) =>
                {
                    download_error = e.Error;
                    // The sleep runs before the signal, so every download returns at least one
                    // second after it completes.
                    System.Threading.Thread.Sleep(1000);
                    download_result.Set();
                };
                wc.DownloadProgressChanged += (o, e) =>
                {
                    // Progress is only written to the console.
                    Console.WriteLine($"{e.UserState} downloaded {e.BytesReceived} of {e.TotalBytesToReceive} bytes, {e.ProgressPercentage} % complete...");
                };
                wc.DownloadFileAsync(new Uri(fileUrl), fileSavedPath);
                download_result.WaitOne();
                // A failed download reports its error through the completion event rather than by
                // throwing, so it is checked here.
                if (download_error != null)
                {
                    logger.Error("DownloadFile Exception:" + download_error.Message);
                    return false;
                }

                return true;
            }
            catch (Exception e)
            {
                logger.Error("DownloadFile Exception:"+e.Message);
                return false;
            }
        }

        /// <summary>
        /// Reads MachineGuid from the 64-bit registry view first, then from the 32-bit view. It
        /// falls back to a new random Guid when neither holds a value that parses. "default" is the
        /// fallback GetValue returns for a missing value, so it marks the value as absent.
        /// </summary>
        Guid GetMachineGuid()
        {
            Guid guid;
            using (RegistryKey localMachineX64View = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
            using (RegistryKey localMachineX32View = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32))
            {
                RegistryKey rkCrypt = localMachineX64View.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography", RegistryKeyPermissionCheck.ReadSubTree);
                RegistryKey rkCrypt2 = localMachineX32View.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography", RegistryKeyPermissionCheck.ReadSubTree);
                object valueX64 = rkCrypt.GetValue("MachineGuid", "default");
                object valueX32 = rkCrypt2.GetValue("MachineGuid", "default");
                rkCrypt.Close();
                rkCrypt2.Close();
                localMachineX64View.Close();
                localMachineX32View.Close();
                rkCrypt.Dispose();
                rkCrypt2.Dispose();
                localMachineX64View.Dispose();
                localMachineX32View.Dispose();
                if (valueX64 != null
                && valueX64.ToString() != "default"
                && Guid.TryParse(valueX64.ToString(), out guid)
                )
                    return guid;
                else if (valueX32 != null
                    && valueX32.ToString() != "default"
                    && Guid.TryParse(valueX32.ToString(), out guid)
                    )
                    return guid;
                else
                    guid=Guid.NewGuid();
            }

            return guid;
        }
    }
}
