/*
 * Installs plugins into a torsavia folder under the user's application data directory by
 * downloading zip packages, checking their hashes, unzipping them and copying the files into
 * place, and keeps a JSON record of which plugins are beta. InstallPlugin drives the work: it
 * checks dependencies, creates the temp and plugin directories, fetches the install config, and
 * then handles each package (the bin package for the process bitness, then data, common and attach
 * items). It calls StartInstall when a package's target folder is absent and StartCheck when it
 * already exists. Most failures call RollbackPlugin, which clears both the temp and plugin
 * directories. The betaPlugins dictionary is loaded once in the constructor, and each change
 * rewrites the whole file from memory.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Calabash.Common;
using torsavia.Abstract;

namespace torsavia.Service
{
    /// <summary>
    /// 插件安装
    /// </summary>
    [Inject(LifetimeType.Singleton)]
    public class PluginInstallService : IPluginInstallService
    {
        /// <summary>
        /// 日志
        /// </summary>
        private readonly ILogger logger;
        /// <summary>
        /// 下载服务
        /// </summary>
        private readonly IDownloadService downloadService;
        /// <summary>
        /// 插件管理服务
        /// </summary>
        private readonly IPluginConfigService pluginConfigService;
        /// <summary>
        /// 检查服务
        /// </summary>
        private readonly ICheckService checkService;
        /// <summary>
        /// 配置服务
        /// </summary>
        private readonly IAppConfig appConfig;
        /// <summary>
        /// 插件加载服务
        /// </summary>
        private readonly ITorsaViaHelper torsaviaHelper;
        /// <summary>
        /// 应用程序辅助类
        /// </summary>
        private readonly IAppHelper appHelper;
        /// <summary>
        /// beta插件配置文件路径
        /// </summary>
        private string BetaConfigFilePath;
        /// <summary>
        /// 本地文件目录
        /// </summary>
        private readonly string hostPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "torsavia");
        /// <summary>
        /// beta插件字典
        /// </summary>
        private Dictionary<string, bool> betaPlugins = new Dictionary<string, bool>();
        /// <summary>
        /// 构造函数
        /// </summary>
        /// <param name="loggerProvider"></param>
        /// <param name="downloadService"></param>
        /// <param name="pluginConfigService"></param>
        /// <param name="checkService"></param>
        /// <param name="appConfig"></param>
        /// <param name="torsaviaHelper"></param>
        /// <param name="appHelper"></param>
        public PluginInstallService(ILoggerProvider loggerProvider, IDownloadService downloadService
            , IPluginConfigService pluginConfigService, ICheckService checkService
            , IAppConfig appConfig, ITorsaViaHelper torsaviaHelper, IAppHelper appHelper)
        {
            // The logger is keyed by the runtime type name, so log lines carry the class name.
            this.logger = loggerProvider.GetLogger(this.GetType().Name);
            this.downloadService = downloadService;
            this.pluginConfigService = pluginConfigService;
            this.checkService = checkService;
            this.appConfig = appConfig;
            this.torsaviaHelper = torsaviaHelper;
            this.appHelper = appHelper;
            // Loading here also sets BetaConfigFilePath, which AddBetaPluginInfo and
            // RemoveBetaPluginInfo depend on when they save.
            LoadLocalBetaConfig();
        }
        /// <summary>
        /// 加载beta插件信息
        /// </summary>
        private void LoadLocalBetaConfig()
        {
            // For example, this resolves to <ApplicationData>\torsavia\plugins\beta.json on
            // Windows.
            BetaConfigFilePath = Path.Combine(hostPath, "plugins", "beta.json");
            var jsonData = appHelper.LoadFile(BetaConfigFilePath);
            // A missing or empty file leaves betaPlugins as the empty dictionary created by the
            // field initializer.
            if (!string.IsNullOrEmpty(jsonData))
            {
                var betaPluginInfos = appHelper.DeserializeObject<Dictionary<string, bool>>(jsonData);
                // A null result from deserialization keeps the existing dictionary rather than
                // replacing it with null.
                if (betaPluginInfos != null)
                {
                    betaPlugins = betaPluginInfos;
                }
            }
        }
        /// <summary>
        /// 添加beta插件信息
        /// </summary>
        /// <param name="pluginId"></param>
        public bool AddBetaPluginInfo(string pluginId)
        {
            try
            {
                // An id that is already present is set to true again instead of being passed to
                // Add, which would throw on a duplicate key.
                if (betaPlugins.ContainsKey(pluginId))
                {
                    betaPlugins[pluginId] = true;
                }
                else
                {
                    betaPlugins.Add(pluginId, true);
                }
                // The whole dictionary is serialized each time, so the file is rewritten to match
                // memory. Any exception from serializing or saving is caught below and reported as
                // false.
                var jsonData = appHelper.SerializeObject(betaPlugins);
                appHelper.SaveFile(jsonData, BetaConfigFilePath);
                return true;
            }
            catch (Exception ex)
            {
                logger.Error("AddBetaPluginInfo Exception:" + ex.Message);
                return false;
            }
        }
        /// <summary>
        /// 移除beta插件信息
        /// </summary>
        /// <param name="pluginId"></param>
        public bool RemoveBetaPluginInfo(string pluginId)
        {
            try
            {
                // The file is written only when the id was present. Removing an unknown id returns
                // true without touching disk.
                if (betaPlugins.ContainsKey(pluginId))
                {
                    betaPlugins.Remove(pluginId);
                    var jsonData = appHelper.SerializeObject(betaPlugins);
                    appHelper.SaveFile(jsonData, BetaConfigFilePath);
                }
                return true;
            }
            catch (Exception ex)
            {
                logger.Error("RemoveBetaPluginInfo Exception:" + ex.Message);
                return false;
            }
        }
        /// <summary>
        /// 读取web静态插件配置的版本
        /// </summary>
        /// <param name="pluginId">插件id</param>
        /// <param name="betaVersion">beta插件版本</param>
        /// <returns></returns>
        public string GetPluginConfigVersion(string pluginId, out string betaVersion)
        {
            // Pure delegation: both the returned version and betaVersion come straight from the
            // plugin config service.
            return pluginConfigService.GetPluginConfigVersion(pluginId, out betaVersion);
        }
        /// <summary>
        /// 清理插件文件
        /// </summary>
        /// <param name="pluginId">插件id</param>
        /// <returns></returns>
        public bool RollbackPlugin(string pluginId)
        {
            try
            {
                // Both the download staging folder and the installed plugin folder for this id are
                // passed to ClearFile. The method returns false only if one of these calls throws.
                var tempDir = Path.Combine(hostPath, "temp", pluginId);
                downloadService.ClearFile(tempDir);
                var pluginDir = Path.Combine(hostPath, "plugins", pluginId);
                downloadService.ClearFile(pluginDir);
                return true;
            }
            catch (Exception ex)
            {
                logger.Error($"RollbackPlugin {pluginId} exception: {ex.Message}");
                return false;
            }
        }
        /// <summary>
        /// 加载插件模块
        /// </summary>
        /// <param name="pluginId">插件id</param>
        /// <param name="moduleName">模块名称</param>
        /// <param name="errors">异常</param>
        /// <returns></returns>
        public bool LoadPluginModule(string pluginId, string moduleName, out string errors)
        {
            // Starts as empty so that callers see no message on success.
            errors = "";
            try
            {
                // Any exception from LoadModule becomes a false result plus a user-facing message.
                // The exception text itself goes only to the log.
                torsaviaHelper.LoadModule(pluginId, moduleName);
                return true;
            }
            catch (Exception ex)
            {
                logger.Error($"LoadPluginModule {pluginId}-{moduleName} exception: {ex.Message}");
                errors = GetErrorTip($"注册插件 {moduleName} 模块失败");
                return false;
            }
        }
        /// <summary>
        /// 安装插件到本地
        /// </summary>
        /// <param name="pluginId">插件id</param>
        /// <param name="isNeedDanmuServer">是否需要下载cef</param>
        /// <param name="isBeta">是否是beta版</param>
        /// <param name="errors">异常</param>
        /// <param name="modules">插件下载的模块</param>
        /// <returns></returns>
        public bool InstallPlugin(string pluginId, bool isNeedDanmuServer, bool isBeta, out string errors, out IReadOnlyDictionary<string, IEnumerable<string>> modules)
        {
            // Both out values are assigned before the try block, so every return path has defined
            // values.
            errors = "";
            modules = null;
            try
            {
                // 检查依赖
                bool checkCef = true;
                // The CEF check runs only when isNeedDanmuServer is true. Its own error text is
                // wrapped by GetErrorTip.
                if (isNeedDanmuServer)
                {
                    // 检查cef
                    checkCef = checkService.CheckCef(out errors);
                    if (!checkCef)
                    {
                        errors = GetErrorTip(errors);
                        return false;
                    }
                }
                // 检查依赖
                checkCef = checkService.CheckRuntime();
                // The runtime check always runs, whatever isNeedDanmuServer is. It reuses the
                // checkCef variable for its result.
                if (!checkCef)
                {
                    errors = GetErrorTip("OBS运行环境更新失败，请检查网络");
                    return false;
                }
                // The staging folder is hostPath\temp\<pluginId>. Zips and unzipped files go here
                // before being copied into the plugin folder.
                var tempDir = Path.Combine(hostPath, "temp", pluginId);
                logger.Debug("InstallPlugin 创建插件下载临时目录：" + tempDir);
                var isSuccess = downloadService.CreateNewDirectory(tempDir);
                if (!isSuccess)
                {
                    errors = GetErrorTip("插件安装失败，请检查安全软件是否误阻止，如360、WindowsDefender，同时请以管理员权限重启OBS");
                    return false;
                }
                var pluginDir = Path.Combine(hostPath, "plugins", pluginId);
                // The plugin folder is created only if it is missing, so an existing install is
                // kept. Its packages are then checked by StartCheck instead of being downloaded
                // again.
                if (!Directory.Exists(pluginDir))
                {
                    logger.Debug("InstallPlugin 不存在插件安装目录，创建插件安装目录：" + pluginDir);
                    isSuccess = downloadService.CreateNewDirectory(pluginDir);
                    if (!isSuccess)
                    {
                        errors = GetErrorTip("插件安装失败，请检查安全软件是否误阻止，如360、WindowsDefender，同时请以管理员权限重启OBS");
                        return false;
                    }
                }
                // errors is filled by the config service, and on a null result that message is
                // wrapped for the user.
                var pluginConfigObj = pluginConfigService.GetPluginInstallConfig(pluginId, isBeta, out errors);
                if (pluginConfigObj == null)
                {
                    errors = GetErrorTip(errors);
                    return false;
                }
                // If the object is not a PluginInstallConfig, errors still holds whatever
                // GetPluginInstallConfig left in it.
                var pluginConfig = pluginConfigObj as PluginInstallConfig;
                if (pluginConfig == null)
                {
                    errors = GetErrorTip(errors);
                    return false;
                }
                // Assigned before any download, so the failure returns below leave modules filled
                // in. Only the catch block resets it to null.
                modules = pluginConfig.Modules.ToDictionary(p => p.Key, p => (IEnumerable<string>)p.Value);
                // IntPtr.Size is 8 in a 64-bit process. So a 64-bit process installs Bit64 into
                // pluginDir\bin\64bit, and a 32-bit process installs Bit32 into bin\32bit.
                var isX64 = IntPtr.Size == 8;
                var bitFile = (isX64 ? pluginConfig.Bit64 : pluginConfig.Bit32);
                // A package absent from the config (null) is skipped, not treated as an error.
                if (bitFile != null)
                {
                    var bitName = (isX64 ? "64bit" : "32bit");
                    // zip文件存储目录
                    var localFilePath = Path.Combine(tempDir, bitName + ".zip");
                    // zip解压目录
                    var unzipFilePath = Path.Combine(tempDir, bitName);
                    // 对应的拷备目录
                    var targetFilePath = Path.Combine(pluginDir, "bin", bitName);
                    logger.Debug("InstallPlugin 开始安装 " + bitFile.Name + " 文件");
                    // 检查是否已下载，启动下载
                    if (!Directory.Exists(targetFilePath))
                    {
                        // An absent target folder means a full zip download and verification. An
                        // existing folder gets a per-file hash check, and only the differing files
                        // are downloaded again.
                        isSuccess = StartInstall(bitFile, localFilePath, unzipFilePath, targetFilePath, false, out errors);
                    }
                    else
                    {
                        isSuccess = StartCheck(bitFile, targetFilePath, out errors);
                    }
                    // A failure here clears the whole plugin folder through RollbackPlugin,
                    // including packages installed by earlier runs.
                    if (!isSuccess)
                    {
                        errors = GetErrorTip($"{bitName}模块安装失败: {errors}");
                        RollbackPlugin(pluginId);
                        return false;
                    }
                }

                // Same pattern as the bin package, but the target is pluginDir\data, with no
                // bitness in the path.
                var dataFile = pluginConfig.Data;
                if (dataFile != null)
                {
                    var dataName = "data";
                    // zip文件存储目录
                    var localFilePath = Path.Combine(tempDir, dataName + ".zip");
                    // zip解压目录
                    var unzipFilePath = Path.Combine(tempDir, dataName);
                    // 对应的拷备目录
                    var targetFilePath = Path.Combine(pluginDir, dataName);
                    logger.Debug("InstallPlugin 开始安装 " + dataFile.Name + " 文件");
                    // 检查是否已下载，启动下载
                    if (!Directory.Exists(targetFilePath))
                    {
                        isSuccess = StartInstall(dataFile, localFilePath, unzipFilePath, targetFilePath, false, out errors);
                    }
                    else
                    {
                        isSuccess = StartCheck(dataFile, targetFilePath, out errors);
                    }
                    if (!isSuccess)
                    {
                        errors = GetErrorTip($"{dataName}模块安装失败: {errors}");
                        RollbackPlugin(pluginId);
                        return false;
                    }
                }

                // Same pattern again, with the target pluginDir\common.
                var commonFile = pluginConfig.Common;
                if (commonFile != null)
                {
                    var commonName = "common";
                    // zip文件存储目录
                    var localFilePath = Path.Combine(tempDir, commonName + ".zip");
                    // zip解压目录
                    var unzipFilePath = Path.Combine(tempDir, commonName);
                    // 对应的拷备目录
                    var targetFilePath = Path.Combine(pluginDir, commonName);
                    logger.Debug("InstallPlugin 开始安装 " + commonFile.Name + " 文件");
                    // 检查是否已下载，启动下载
                    if (!Directory.Exists(targetFilePath))
                    {
                        isSuccess = StartInstall(commonFile, localFilePath, unzipFilePath, targetFilePath, false, out errors);
                    }
                    else
                    {
                        isSuccess = StartCheck(commonFile, targetFilePath, out errors);
                    }
                    if (!isSuccess)
                    {
                        errors = GetErrorTip($"{commonName}模块安装失败: {errors}");
                        RollbackPlugin(pluginId);
                        return false;
                    }
                }
                // 插件附加内容
                if (pluginConfig.Attach != null && pluginConfig.AttachItems != null && pluginConfig.Attach.Any() && pluginConfig.AttachItems.Any())
                {
                    // Attach items are processed only when both Attach and AttachItems are
                    // non-empty. Each target lies under hostPath\<Category>\<key>, outside the
                    // plugin folder, so RollbackPlugin alone does not remove it. That is why the
                    // failure paths below also clear targetFilePath.
                    foreach (var attach in pluginConfig.Attach)
                    {
                        var flieName = attach.Key;
                        var attachInfo = attach.Value;
                        // zip文件存储目录
                        var localFilePath = Path.Combine(tempDir, "attach", flieName + ".zip");
                        // zip解压目录
                        var unzipFilePath = Path.Combine(tempDir, flieName);
                        // 对应的拷备目录
                        var targetFilePath = Path.Combine(hostPath, attachInfo.Category, flieName);
                        // 执行目录
                        var batProgram = Path.Combine(targetFilePath, attachInfo.Install ?? "");
                        // Path.Combine with an empty second part returns targetFilePath itself.
                        // Resetting batProgram to empty keeps the folder from being treated as a
                        // script and skips the containment check on it.
                        if (string.IsNullOrEmpty(attachInfo.Install))
                        {
                            batProgram = "";
                        }
                        // Category, key or Install values containing ".." or rooted paths can
                        // resolve outside the intended folders. For example, a Category of "..\x"
                        // resolves outside hostPath and fails here before anything is downloaded
                        // or run.
                        if (!IsInsideFolder(localFilePath, tempDir) || !IsInsideFolder(unzipFilePath, tempDir)
                            || !IsInsideFolder(targetFilePath, hostPath)
                            || (!string.IsNullOrEmpty(batProgram) && !IsInsideFolder(batProgram, targetFilePath)))
                        {
                            logger.Error($"InstallPlugin {pluginId} attach {flieName} has invalid path, category:{attachInfo.Category}, install:{attachInfo.Install}");
                            errors = GetErrorTip($"{attachInfo.Name}模块安装路径无效");
                            RollbackPlugin(pluginId);
                            return false;
                        }
                        // 下载模块bat、shell压缩包
                        if (pluginConfig.AttachItems.TryGetValue(flieName, out var attachFile))
                        {
                            logger.Debug("InstallPlugin 开始安装 " + attachFile.Name + " 文件");
                            // 检查是否已下载，启动下载
                            if (!Directory.Exists(targetFilePath))
                            {
                                // isAttach is true here, so StartInstall uses CopyAttachFiles,
                                // which skips target files that are in use or already identical.
                                isSuccess = StartInstall(attachFile, localFilePath, unzipFilePath, targetFilePath, true, out errors);
                            }
                            else
                            {
                                isSuccess = StartCheck(attachFile, targetFilePath, out errors);
                            }
                            if (!isSuccess)
                            {
                                errors = GetErrorTip($"{attachInfo.Name}模块文件下载失败: {errors}");
                                downloadService.ClearFile(targetFilePath);
                                RollbackPlugin(pluginId);
                                return false;
                            }
                        }
                        // 运行bat或者shell
                        var result = appHelper.RunBat(batProgram, out errors);
                        if (result != 0)
                        {
                            // A cancellation is detected by the text "用户取消" (user cancelled) in
                            // the returned errors. It gets a different message from other script
                            // failures.
                            if (errors.Contains("用户取消"))
                            {
                                errors = GetErrorTip($"{attachInfo.Name}模块安装被用户取消，请重新安装，并在弹窗中点击【是】以便安装成功");
                            }
                            else
                            {
                                errors = GetErrorTip($"{attachInfo.Name}模块安装脚本执行失败: {errors}");
                            }
                            // The attach target is outside the plugin folder, so it is cleared
                            // explicitly before the general rollback.
                            downloadService.ClearFile(targetFilePath);
                            RollbackPlugin(pluginId);
                            return false;
                        }
                    }
                }
                // On success only the staging folder is removed. Installed files under pluginDir
                // and the attach targets stay.
                downloadService.ClearFile(tempDir);
                return true;
            }
            catch (Exception ex)
            {
                // Any unexpected exception rolls the plugin back and clears modules, unlike the
                // explicit failure returns above.
                logger.Error($"InstallPlugin {pluginId} exception: {ex.GetType()}-{ex.Message}");
                errors = GetErrorTip("插件安装失败：" + ex.Message);
                modules = null;
                RollbackPlugin(pluginId);
                return false;
            }
        }
        /// <summary>
        /// 插件安装
        /// </summary>
        /// <param name="zipFile">下载的zip文件对象</param>
        /// <param name="fileSavedPath">zip文件下载到本地路径</param>
        /// <param name="fileUnzipPath">zip文件解压到本地的路径</param>
        /// <param name="fileCopyPath">zip文件解压文件拷贝到的路径</param>
        /// <param name="isAttach">是否是附件项插件</param>
        /// <param name="errors">异常</param>
        /// <returns></returns>
        private bool StartInstall(ZipFileModel zipFile, string fileSavedPath, string fileUnzipPath, string fileCopyPath, bool isAttach, out string errors)
        {
            // errors stays empty on every successful path.
            errors = "";
            /* 1、创建文件夹 2、下载文件zip到本地 3、计算本地zip文件hash与服务器一致 4、解压本地文件到本地文件夹 5、本地文件hash与服务器一致 6、拷备文件到安装目的地址 */
            // 创建文件夹
            FileInfo fi = new FileInfo(fileSavedPath);
            // The zip's parent folder may not exist yet. Attach zips go into temp\<id>\attach,
            // while only temp\<id> was created by InstallPlugin.
            if (!Directory.Exists(fi.Directory.FullName))
            {
                logger.Debug($"下载插件文件到目录：{fi.Directory.FullName} 不存在，创建目录!");
                // The result is not checked. A failure to create the folder would surface as a
                // failed download just after.
                downloadService.CreateNewDirectory(fi.Directory.FullName);
            }
            // 文件下载
            if (!downloadService.DownloadFile(zipFile.Zip.Url, fileSavedPath))
            {
                // Clears any partly written zip so a later attempt starts clean.
                downloadService.ClearFile(fileSavedPath);
                errors = "下载服务器安装包zip文件失败，请检查网络";
                return false;
            }
            // 文件校验
            var fileHash = downloadService.GetFileHash(fileSavedPath);
            // The zip hash is compared with plain, case-sensitive string equality. The per-file
            // manifest check below ignores case instead.
            if (zipFile.Zip.Hash != fileHash)
            {
                logger.Error(zipFile.Zip.Url + "-Hash:" + zipFile.Zip.Hash + ", " + fileSavedPath + "-Hash:" + fileHash);
                downloadService.ClearFile(fileSavedPath);
                errors = "下载到本机的安装包zip文件与服务器的安装包文件Hash校验不一致，请检查网络";
                return false;
            }
            // 文件解压
            if (!downloadService.UnzipFile(fileSavedPath, fileUnzipPath))
            {
                // Only the unzip folder is cleared here. The zip stays in the staging folder until
                // rollback or the final cleanup clears it.
                downloadService.ClearFile(fileUnzipPath);
                errors = "解压下载到本机的安装包zip文件失败，请稍后重试";
                return false;
            }
            // 拷贝文件
            var listFileInfos = downloadService.ListAllFiles(fileUnzipPath);
            logger.Debug($"local {zipFile.Name} files count:{listFileInfos.Count}, cloud {zipFile.Name} files count:{zipFile.Manifest.Count}");
            // Fewer files than manifest entries fails at once. Extra local files are allowed,
            // because only manifest keys are checked below.
            if (listFileInfos.Count < zipFile.Manifest.Count)
            {
                downloadService.ClearFile(fileUnzipPath);
                errors = "下载到本机的安装包zip中的文件解压后遭到系统拦截丢失，请稍后重试";
                return false;
            }
            var hash_list = new Dictionary<string, string>();
            // The unzip root and its separator are stripped to make keys relative to the root.
            // With root "C:\t\64bit" (length 10), start_pos is 11, so "C:\t\64bit\a\b.dll" becomes
            // "a\b.dll". Manifest keys must use this same form to match.
            int start_pos = fileUnzipPath.Length + 1;
            listFileInfos.ForEach(p =>
            {
                string name = p.FullName.Substring(start_pos);
                string hash = downloadService.GetFileHash(p.FullName);
                hash_list.Add(name, hash);
            });
            bool has_error = false;
            // The loop stops at the first manifest entry that is missing locally or whose hash
            // differs. For a missing file, hash is null and logs as empty.
            foreach (var f in zipFile.Manifest)
            {
                if (!hash_list.TryGetValue(f.Key, out var hash) || !string.Equals(hash, f.Value.Hash, StringComparison.OrdinalIgnoreCase))
                {
                    has_error = true;
                    logger.Error($"{f.Key}-Hash:{f.Value.Hash}, {Path.Combine(fileUnzipPath, f.Key)}-Hash:{hash}");
                    break;
                }
            }

            if (has_error)
            {
                downloadService.ClearFile(fileUnzipPath);
                errors = "下载到本机中的文件与服务器中的文件Hash校验不一致，请检查网络";
                return false;
            }
            // Attach files are copied one by one so that in-use or unchanged targets are left
            // alone. Other packages are copied as a whole folder.
            if (isAttach)
            {
                // 附件文件不覆盖正在使用或内容相同的文件
                var isOk = CopyAttachFiles(fileUnzipPath, fileCopyPath);
                if (!isOk)
                {
                    downloadService.ClearFile(fileUnzipPath);
                    // The message is set only on failure. isOk is returned either way.
                    errors = "请检查安全软件是否误阻止，如360、WindowsDefender，同时请以管理员权限重启OBS";
                }
                return isOk;
            }
            // Non-attach packages are copied from the unzip folder into the target in one call.
            // Failure clears only the unzipped copy.
            if (!downloadService.CopyFile(fileUnzipPath, fileCopyPath))
            {
                downloadService.ClearFile(fileUnzipPath);
                errors = "拷贝下载到本机中的文件失败，请检查是否有OBS进程占用";
                return false;
            }
            return true;
        }
        /// <summary>
        /// 检查已安装文件，下载缺失的文件
        /// </summary>
        /// <param name="zipFile">需要检查的文件内容</param>
        /// <param name="fileyCopyPath">文件对应的安装地址</param>
        /// <param name="errors">异常</param>
        /// <returns></returns>
        private bool StartCheck(ZipFileModel zipFile, string fileyCopyPath, out string errors)
        {
            errors = "";
            // localFiles is used only for the count in the log line. The check itself walks the
            // manifest.
            var localFiles = downloadService.ListAllFiles(fileyCopyPath);
            logger.Debug($"StartCheck {fileyCopyPath} Files Count:{localFiles.Count}, Cloud Files Count:{zipFile.Manifest.Count}");
            var abnormalFileList = new HashSet<string>();
            // Manifest entries are hashed in parallel, and HashSet is not thread-safe, so every
            // Add is done under a lock on the set itself.
            Parallel.ForEach(zipFile.Manifest, x =>
            {
                var name = x.Key;
                var filePath = Path.Combine(fileyCopyPath, name);
                FileInfo fileInfo = new FileInfo(filePath);
                if (!fileInfo.Exists)
                {
                    // 文件不存在，开始下载
                    logger.Debug($"StartCheck {fileyCopyPath} Files don't Exist:{name}, Need Download!");
                    lock (abnormalFileList)
                    {
                        abnormalFileList.Add(name);
                    }
                }
                else
                {
                    // The hash is compared with ordinal, case-sensitive Equals. StartInstall's
                    // manifest check ignores case.
                    var localhash = zipFile.Manifest[name].Hash;
                    var fileHash = downloadService.GetFileHash(filePath);
                    if (fileHash.Equals(localhash))
                    {
                        logger.Debug($"StartCheck {fileyCopyPath} File:{filePath} Is Same With Cloud File, Don't Need Download!");
                    }
                    else
                    {
                        logger.Debug($"StartCheck {fileyCopyPath} File:{filePath} Is not Same With Cloud File, Need Download!");
                        lock (abnormalFileList)
                        {
                            abnormalFileList.Add(name);
                        }
                    }
                }
            });
            logger.Debug($"StartCheck {fileyCopyPath} Exist {abnormalFileList.Count} Abnormal Files");
            // Changed or missing files are downloaded one at a time, using each manifest entry's
            // own Url, straight into the installed folder. No zip is involved.
            if (abnormalFileList.Any())
            {
                logger.Debug("StartCheck Download Abnormal Files");
                foreach (var f in abnormalFileList)
                {
                    var url = zipFile.Manifest[f].Url;
                    var localFile = Path.Combine(fileyCopyPath, f);
                    // A manifest key that resolves outside the installed folder stops the whole
                    // check before anything is downloaded.
                    if (!IsInsideFolder(localFile, fileyCopyPath))
                    {
                        logger.Error($"StartCheck {fileyCopyPath} File:{f} Has Invalid Path!");
                        errors = $"插件文件{f}路径无效";
                        return false;
                    }
                    // A file in use aborts the check with an error. CopyAttachFiles, by contrast,
                    // skips in-use files and carries on.
                    if(downloadService.IsFileInUsed(localFile))
                    {
                        logger.Error($"StartCheck {fileyCopyPath} Download File:{f} Fail With File Is Using!");
                        errors = $"文件{localFile}正在被其他进程占用，请关闭正在占用文件的进程或者重启计算机，";
                        return false;
                    }
                    var isOK = downloadService.DownloadFile(url, localFile);
                    if (!isOK)
                    {
                        logger.Error($"StartCheck {fileyCopyPath} Download File:{f} Fail With {url} Can't Download!");
                        errors = "插件相关文件无法下载，请检查网络连接，例如关闭加速器、代理等";
                        return false;
                    }
                }
            }
            return true;
        }
        /// <summary>
        /// 附件拷贝,跳过正在使用或内容相同的文件
        /// </summary>
        /// <param name="sourceFolderPath"></param>
        /// <param name="targetFolderPath"></param>
        /// <returns></returns>
        private bool CopyAttachFiles(string sourceFolderPath, string targetFolderPath)
        {
            try
            {
                // The target root is created first so that nested subfolders can be created under
                // it below.
                if (!Directory.Exists(targetFolderPath))
                {
                    if (!downloadService.CreateNewDirectory(targetFolderPath))
                    {
                        logger.Debug($"CopyAttachFiles can't create target folder:{targetFolderPath}");
                        return false;
                    }
                }
                var localFiles = downloadService.ListAllFiles(sourceFolderPath);
                foreach (var file in localFiles)
                {
                    var fileName = file.FullName;
                    // The relative layout is kept by swapping the source prefix for the target.
                    // For example, with source T\common and target P\common, T\common\x\y.txt
                    // becomes P\common\x\y.txt.
                    var targetFile = file.FullName.Replace(sourceFolderPath, targetFolderPath);
                    var targetDir = Path.GetDirectoryName(targetFile);
                    // Each file's parent folder is created when needed, so nested folders from the
                    // zip are mirrored in the target.
                    if (!Directory.Exists(targetDir))
                    {
                        if (!downloadService.CreateNewDirectory(targetDir))
                        {
                            logger.Debug($"CopyAttachFiles can't create target folder:{targetDir}");
                            return false;
                        }
                    }
                    // New files are always copied. An existing file that is in use is skipped and
                    // still counts as success.
                    if (!File.Exists(targetFile))
                    {
                        logger.Debug($"CopyAttachFiles target file:{targetFile} don't exist, direct copy");
                        File.Copy(fileName, targetFile, true);
                    }
                    else
                    {
                        if (downloadService.IsFileInUsed(targetFile))
                        {
                            logger.Debug($"CopyAttachFiles target file:{targetFile} is in used, don't copy");
                            continue;
                        }
                        var sourceHash = downloadService.GetFileHash(fileName);
                        var fileHash = downloadService.GetFileHash(targetFile);
                        // Identical hashes skip the copy. Any difference overwrites the target
                        // file in place.
                        if (fileHash.Equals(sourceHash))
                        {
                            logger.Debug($"CopyAttachFiles target file:{targetFile} is same with source file:{fileName}, don't copy");
                        }
                        else
                        {
                            logger.Debug($"CopyAttachFiles target file:{targetFile} is not same with source file:{fileName}, direct copy");
                            File.Copy(fileName, targetFile, true);
                        }
                    }
                }
                return true;
            }
            catch (Exception ex)
            {
                // Any exception from copying or hashing ends the whole copy with false. Files
                // copied before the exception are left in place.
                logger.Error($"CopyAttachFiles {sourceFolderPath} exception: {ex.Message}");
                return false;
            }
        }
        /// <summary>
        /// 获取错误信息提示
        /// </summary>
        /// <param name="reason"></param>
        /// <returns></returns>
        private string GetErrorTip(string reason)
        {
            // Every user-facing error passes through here and gets a fixed help suffix containing
            // appConfig.QQ.
            return reason + "，如需帮助请加QQ群" + appConfig.QQ + "沟通。";
        }
        /// <summary>
        /// 判断路径是否位于指定目录之内
        /// </summary>
        /// <param name="path"></param>
        /// <param name="baseFolder"></param>
        /// <returns></returns>
        private static bool IsInsideFolder(string path, string baseFolder)
        {
            // The base folder is normalized to end with exactly one separator, so "C:\a\temp2" is
            // not treated as inside "C:\a\temp". A path equal to the base folder itself returns
            // false.
            var basePath = Path.GetFullPath(baseFolder).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            // GetFullPath resolves ".." segments and relative parts, so "C:\a\temp\..\x" becomes
            // "C:\a\x" before the prefix test.
            var fullPath = Path.GetFullPath(path);
            // The prefix comparison ignores case, so paths that differ only in letter case are
            // treated as the same folder.
            return fullPath.StartsWith(basePath, StringComparison.OrdinalIgnoreCase);
        }
    }
}
