/*
 * Installs and launches portable software packages per plugin id under the user's
 * ApplicationData\torsavia folder. A background task started by the constructor fetches a JSON map
 * from plugin id to GreenSoftwareConfig. Until that task completes, or if it fails, the map is
 * empty and every lookup treats the software as unknown. InstallSoftware downloads the configured
 * zip into a temp folder, unpacks it, copies it into software\<id> and removes the temp files. It
 * then offers a desktop shortcut on the UI thread and starts the program. IsSoftwareInstalled and
 * StartSoftware resolve the same start-file path from that map.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using Binding = System.Windows.Data.Binding;
using Calabash.Common;
using torsavia.Abstract;
using torsavia.Common;

namespace torsavia.Service
{
    [Inject(LifetimeType.Singleton)]
    public class SoftwareGreenInstallService : ISoftwareGreenInstallService
    {
        private readonly ILogger logger;
        private readonly IDownloadService downloadService;
        private readonly ICheckService checkService;

        private readonly INetworkService networkService;
        private readonly IAppHelper appHelper;
        private readonly IAppConfig appConfig;
        private readonly IMessageBoxHelper messageBoxHelper;

        /// <summary>
        /// Starts empty and is replaced wholesale by InitConfig; a failed or non-success fetch
        /// keeps the empty map.
        /// </summary>
        private Dictionary<string, GreenSoftwareConfig> softwareConfigDict = new Dictionary<string, GreenSoftwareConfig>();

        // 用户Appdata文件夹地址
        private string hostPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "torsavia");

        public SoftwareGreenInstallService(ILoggerProvider loggerProvider, IDownloadService downloadService, ICheckService checkService, INetworkService networkService, IAppHelper appHelper, IAppConfig appConfig, IMessageBoxHelper messageBoxHelper)
        {
            logger = loggerProvider.GetLogger(this.GetType().Name);
            this.downloadService = downloadService;
            this.checkService = checkService;
            this.networkService = networkService;
            this.appHelper = appHelper;
            this.appConfig = appConfig;
            this.messageBoxHelper = messageBoxHelper;

            InitConfig();
        }

        /// <summary> 初始化插件信息配置 </summary>
        private void InitConfig()
        {
            // Blocks on .Result inside the pool task, so the constructor itself returns
            // immediately. A null deserialization result leaves the current map in place.
            Task.Run(() =>
            {
                try
                {
                    logger.Debug("Start Init Green Software Config");
                    string url = "https://files.example/plugininfo/green_software_config.json";
                    using (HttpClient httpClient = networkService.CreateHttpClient())
                    {
                        HttpResponseMessage responseMessage = httpClient.GetAsync(url).Result;
                        if (responseMessage.IsSuccessStatusCode)
                        {
                            string jsonString = responseMessage.Content.ReadAsStringAsync().Result;
                            Dictionary<string, GreenSoftwareConfig> dict = appHelper.DeserializeObject<Dictionary<string, GreenSoftwareConfig>>(jsonString);
                            if (dict != null)
                            {
                                softwareConfigDict = dict;
                            }
                        }
                        logger.Debug("End Init Green Software Config");
                    }
                }
                catch (Exception ex)
                {
                    var errString = "InitConfig Exception：" + ex.Message;
                    logger.Error(errString);
                }
                
            });
        }

        /// <summary> 检查软件是否安装 </summary>
        public bool IsSoftwareInstalled(string pluginId)
        {
            try
            {
                // A missing id leaves result null and returns false. A null pluginId makes
                // TryGetValue throw ArgumentNullException, which the catch turns into false.
                softwareConfigDict.TryGetValue(pluginId, out var result);
                if (result == null) return false;

                // 为程序的启动文件
                string path = Path.Combine(hostPath, "software", pluginId ?? "", result.StartFile);
                // For example, id "p1" with StartFile "run.exe" checks
                // <ApplicationData>\torsavia\software\p1\run.exe. A null StartFile makes
                // Path.Combine throw, and the method returns false.
                logger.Debug(pluginId + " start file path:" + path);
                if (string.IsNullOrEmpty(path)) return false;

                // Only the start file's existence is checked, not the rest of the installed
                // folder.
                if (!File.Exists(path))
                {
                    logger.Debug("file " + path + " don't exists!");
                    return false;
                }

                return true;
            }
            catch (Exception ex)
            {
                logger.Error("IsSoftwareInstalled Exception：" + ex.Message);
                return false;
            }
        }

        /// <summary> 启动软件 </summary>
        public void StartSoftware(string pluginId, bool needParas = false)
        {
            try
            {
                softwareConfigDict.TryGetValue(pluginId, out var result);
                if (result == null) return;

                // FileInfo splits the path that IsSoftwareInstalled uses into folder and file name
                // for StartExe, with an empty argument string.
                FileInfo info = new FileInfo(Path.Combine(hostPath, "software", pluginId ?? "", result.StartFile));
                downloadService.StartExe(info.DirectoryName, info.Name, "", true);
            }
            catch (Exception ex)
            {
                logger.Error("StartSoftware Exception：" + ex.Message);
            }
        }

        /// <summary> 安装软件 </summary>
        public bool InstallSoftware(string pluginId, bool isNeedDanmuServer, bool needParas, out string errors)
        {
            errors = "";
            try
            {
                // The config lookup comes first, so an empty map from an unfinished InitConfig
                // fails here with the network hint.
                softwareConfigDict.TryGetValue(pluginId, out var config);
                if (config == null)
                {
                    errors = GetErrorTip("服务器未发现当前软件，请检查网络");
                    return false;
                }

                // 安装目标文件夹
                string targetFolder = Path.Combine(hostPath, "temp", pluginId);
                // The working folder is <root>\temp\<id>. The zip goes to <id>.zip inside it and
                // is unpacked to an <id> subfolder, e.g. temp\p1\p1.zip and temp\p1\p1.
                if (!downloadService.CreateNewDirectory(targetFolder))
                {
                    errors = GetErrorTip("插件安装失败，请检查安全软件是否误阻止，如360、WindowsDefender，同时请以管理员权限重启OBS");
                    return false;
                }

                // 下载地址
                string filePath = Path.Combine(targetFolder, pluginId + ".zip");

                // 解压地址
                string unzipPath = Path.Combine(targetFolder, pluginId);
                // Final location, the same folder that IsSoftwareInstalled and StartSoftware look
                // in.
                string targetFolderPath = Path.Combine(hostPath, "software", pluginId);

                // 下载文件, 传入文件下载路径
                if (!downloadService.DownloadFile(config.ZipUrl, filePath))
                {
                    // 清空文件
                    downloadService.ClearFile(targetFolder);
                    // A download failure clears the whole temp folder.
                    errors = GetErrorTip("软件安装包下载失败，请检查网络");
                    return false;
                }

                // 解压文件
                if (!downloadService.UnzipFile(filePath, unzipPath))
                {
                    // 清空文件
                    downloadService.ClearFile(unzipPath);
                    // An unpack failure clears only the unpack folder, so the downloaded zip stays
                    // in the temp folder.
                    errors = GetErrorTip("软件安装包解压失败，请稍后重试");
                    return false;
                }

                // 拷贝安装文件
                if (!downloadService.CopyFile(unzipPath, targetFolderPath))
                {
                    // 清空文件
                    downloadService.ClearFile(targetFolder);
                    // A failed copy removes both the temp and target folders, so no partial start
                    // file is left for IsSoftwareInstalled to find. This message omits the contact
                    // tip.
                    downloadService.ClearFile(targetFolderPath);
                    errors = "拷贝下载到本机中的文件失败，请检查是否有OBS进程占用";
                    return false;
                }

                // 删除临时安装文件
                downloadService.ClearFile(targetFolder);

                // Dispatcher.Invoke runs the dialog on the UI thread and waits for it. The method
                // returns true only after the user answers and StartExe has been called.
                Application.Current.Dispatcher.Invoke(() =>
                {
                    // 询问是否在桌面建立快捷方式，然后启动软件
                    if (messageBoxHelper.ShowQuestion(Application.Current.MainWindow, "是否要在桌面建立快捷方式？", "提示", null) ==
                        MessageBoxResult.OK)
                    {
                        // The shortcut target is the installed start file, named after LnkName.
                        string lnkPath = Path.Combine(targetFolderPath, config.StartFile);
                        appHelper.CreateShortcut(lnkPath, config.LnkName);
                    }
                    // Starts the program whether or not a shortcut was made.
                    downloadService.StartExe(targetFolderPath, config.StartFile, "", true);

                });

                return true;
            }
            catch (Exception ex)
            {
                // Any exception, including one from the dialog block, is reported with the generic
                // network hint.
                logger.Error("InstallSoftware " + pluginId + " exception: " + ex.Message);
                errors = GetErrorTip("安装软件出错，请检查网络");
                return false;
            }
        }

        // 为操作失败提示信息添加联系方式
        private string GetErrorTip(string reason)
        {
            // Appends a help sentence with the group number from appConfig to the reason. Every
            // InstallSoftware error uses it except the copy failure.
            string qqNo = appConfig.QQ;
            return reason + "，如需帮助请加QQ群" + qqNo + "沟通。";
        }
    }

    /// <summary>
    /// One entry of the downloaded map, keyed by plugin id. StartFile is joined to
    /// software\&lt;id&gt; for both the existence check and launch, and ZipUrl is the download
    /// source.
    /// </summary>
    public class GreenSoftwareConfig
    {
        /// <summary> 软件名称 </summary>
        public string SoftName { get; set; }

        /// <summary> 软件快捷方式名称 </summary>
        public string LnkName { get; set; }

        /// <summary> 压缩包下载地址 </summary>
        public string ZipUrl { get; set; }

        /// <summary> 启动程序文件名(exe或bat) </summary>
        public string StartFile { get; set; }
    }
}
