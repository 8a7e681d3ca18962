/*
 * A singleton utility service for the rest of the program. It reads and writes UTF-8 text files,
 * converts text to and from Base64 and JSON, computes MD5 hex digests, and converts Chinese script
 * through the Win32 LCMapString call. It also centres WPF windows using the screen's pixel scale,
 * writes desktop shortcuts, runs cmd.exe (elevated when needed) and makes HTTP calls with retries.
 * The instance holds the logger, a debug flag read once from the command line, and one JSON
 * settings object used by both JSON methods. Most methods catch their own exceptions, log them,
 * and return "", default, -1 or an error string instead of throwing.
 */
using Calabash.Common;
using Newtonsoft.Json;
using torsavia.Abstract;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Forms;

namespace torsavia.Service
{
    /// <summary>
    /// Registered as a singleton, so every consumer shares the same debug flag and JSON settings.
    /// </summary>
    [Inject(LifetimeType.Singleton)]
    public class AppHelper : IAppHelper
    {
        /// <summary>
        /// Flag values passed as dwMapFlags to LCMapString; each one selects which direction of
        /// script conversion TransformChinese performs.
        /// </summary>
        private const int LCMAP_SIMPLIFIED_CHINESE = 0x02000000;
        private const int LCMAP_TRADITIONAL_CHINESE = 0x04000000;
        /// <summary>
        /// Locale identifier passed as the first argument of LCMapString, so the mapping follows
        /// the system default locale rather than the user's locale.
        /// </summary>
        internal const int LOCALE_SYSTEM_DEFAULT = 0x0800;

        private readonly ILogger logger;
        /// <summary>
        /// 是否是调试模式
        /// </summary>
        private bool isDebug;

        /// <summary>
        /// Win32 check for whether the current process has administrator rights; RunBat and RunCmd
        /// call it on every run to decide whether to ask for elevation.
        /// </summary>
        [DllImport("Shell32.dll")]
        internal static extern bool IsUserAnAdmin();

        /// <summary>
        /// Maps a string under a locale using the given flags; the destination buffer and its
        /// length in characters are the last two arguments.
        /// </summary>
        [DllImport("kernel32", CharSet = CharSet.Auto, SetLastError = true)]
        internal static extern int LCMapString(
            int Locale,
            int dwMapFlags,
            string lpSrcStr,
            int cchSrc,
            string lpDestStr,
            int cchDest);

        /// <summary>
        /// Shared by SerializeObject and DeserializeObject so both sides use the same rules.
        /// Reference loops are skipped instead of throwing. The date format has no seconds, so a
        /// DateTime written out and read back loses its seconds.
        /// </summary>
        private JsonSerializerSettings settings = new JsonSerializerSettings
        {
            ReferenceLoopHandling = ReferenceLoopHandling.Ignore,
            DateFormatString = "yyyy-MM-dd HH:mm"
        };

        public AppHelper(ILoggerProvider loggerProvider, IAppCommandLineArgs args)
        {
            logger = loggerProvider.GetLogger(GetType().Name);
            // The debug flag is read only here, at construction, and is never updated afterwards.
            GetDebugModel(args);
            var admin = IsUserAnAdmin() ? "IS" : "is NOT";
            logger.Debug($"Current process {admin} admin");
        }

        private void GetDebugModel(IAppCommandLineArgs args)
        {
            // isDebug changes only when "--debug" is present and its value parses as a bool
            // ("true"/"false", any case); a value such as "yes" leaves it false.
            if (args.TryGetValue("--debug", out var value))
            {
                if (bool.TryParse(value, out var isDebug))
                {
                    this.isDebug = isDebug;
                }
            }
        }

        /// <summary>
        /// Writes the text as UTF-8, creating the parent directory if it is missing. A failure is
        /// logged and swallowed, so callers get no signal that the write failed.
        /// </summary>
        public void SaveFile(string content, string filePath)
        {
            try
            {
                var fileInfo = new FileInfo(filePath);
                var directoryInfo = new DirectoryInfo(fileInfo.DirectoryName);
                if (directoryInfo == null || !directoryInfo.Exists)
                {
                    directoryInfo.Create();
                    File.SetAttributes(fileInfo.DirectoryName, FileAttributes.Normal);
                }

                byte[] data = Encoding.UTF8.GetBytes(content);
                // Truncate empties an existing file first, so shorter new content leaves no tail
                // of the old file behind; Create is used when the file does not exist yet.
                var mode = File.Exists(filePath) ? FileMode.Truncate : FileMode.Create;
                using (FileStream fs = new FileStream(filePath, mode, FileAccess.Write))
                {
                    fs.Write(data, 0, data.Length);
                    fs.Flush();
                    fs.Close();
                }
            }
            catch (Exception e)
            {
                logger.Error($"Save content to {filePath} exception: {e.Message}");
            }

        }

        /// <summary>
        /// Returns "" both for a missing file and for a read error, so callers cannot tell those
        /// apart from a genuinely empty file.
        /// </summary>
        public string LoadFile(string filePath)
        {
            try
            {
                if (!File.Exists(filePath))
                {
                    return "";
                }

                using (var ms = new MemoryStream())
                using (var fs = new FileStream(filePath, FileMode.Open, FileAccess.Read))
                {
                    fs.CopyTo(ms);
                    ms.Flush();
                    var content = Encoding.UTF8.GetString(ms.ToArray());
                    ms.Close();
                    ms.Dispose();
                    return content;
                }
            }
            catch (Exception e)
            {
                logger.Error($"Load {filePath} exception: {e.Message}");
                return "";
            }
        }

        /// <summary>
        /// Returns the Base64 form of the UTF-8 bytes; for example "abc" becomes "YWJj". If
        /// encoding throws, as it does for null, the input is returned unchanged.
        /// </summary>
        public string EncryptBase64(string source)
        {
            string result = string.Empty;
            try
            {
                result = Convert.ToBase64String(Encoding.UTF8.GetBytes(source));
            }
            catch
            {
                result = source;
            }
            return result;
        }

        /// <summary>
        /// Reverses EncryptBase64. Input that is not valid Base64 is returned as is, so plain text
        /// passes through; text that happens to be valid Base64 is still decoded.
        /// </summary>
        public string DecryptBase64(string result)
        {
            string source = string.Empty;
            try
            {
                byte[] bytes = Convert.FromBase64String(result);
                source = Encoding.UTF8.GetString(bytes);
            }
            catch
            {
                source = result;
            }
            return source;
        }

        /// <summary>
        /// Thresholds are powers of 1024. For example, 1536 falls in the second branch and shows as
        /// "1.5 KB", and 500 shows as "500 B". N1 uses the current culture's separators.
        /// </summary>
        public string FormatFileSize(long fileBytes)
        {
            string size = "";
            if (fileBytes < 1024)
            {
                size = string.Format("{0} B", fileBytes);
            }
            else if (fileBytes < (1024 * 1024))
            {
                double kb = (double)fileBytes / 1024;
                size = string.Format("{0:N1} KB", kb);
            }
            else if (fileBytes < (1024 * 1024 * 1024))
            {
                double mb = (double)fileBytes / 1024 / 1024;
                size = string.Format("{0:N1} MB", mb);
            }
            else
            {
                double gb = (double)fileBytes / 1024 / 1024 / 1024;
                size = string.Format("{0:N1} GB", gb);
            }

            return size;
        }

        /// <summary>
        /// Divides the primary screen's pixel width (WinForms) by its WPF device-independent width.
        /// For example, 1920 px at 150% scaling gives 1920 / 1280 = 1.5. Only the width ratio is
        /// returned.
        /// </summary>
        public double GetScreenScale()
        {
            int ScreenWidth = Screen.PrimaryScreen.Bounds.Width;
            double OFSScreenWidth = SystemParameters.PrimaryScreenWidth;
            int ScreenHeight = Screen.PrimaryScreen.Bounds.Height;
            double OFSScreenHeight = SystemParameters.PrimaryScreenHeight;
            double widthRatio = ScreenWidth / OFSScreenWidth;
            double heightRatio = ScreenHeight / OFSScreenHeight;
            return widthRatio;
        }

        public void SetWindowInScreenCenter(Screen screen, Window window)
        {
            // Runs on the application's dispatcher, because WPF window properties may only be set
            // on the UI thread.
            System.Windows.Application.Current.Dispatcher.Invoke(() =>
            {
                // The working area is in pixels; dividing by the screen scale gives WPF units.
                var scale = GetScreenScale();
                var area = screen.WorkingArea;
                window.WindowStartupLocation = WindowStartupLocation.Manual;
                // Converts the pixel centre to WPF units and then subtracts half the window size.
                // For example, a working area at Left 0 and Width 1920 with scale 1.5 and Width
                // 800 gives 960 / 1.5 − 400 = 240. The window's Width and Height must be set
                // explicitly.
                window.Left = (area.Left + area.Width / 2) / scale - window.Width / 2;
                window.Top = (area.Top + area.Height / 2) / scale - window.Height / 2;
            });
        }
        /// <summary>
        /// Returns "" on failure, so an empty string can mean either a serialization error or
        /// nothing useful to store.
        /// </summary>
        public string SerializeObject(object obj)
        {
            try
            {
                return JsonConvert.SerializeObject(obj, settings);
            }
            catch (Exception e)
            {
                logger.Error($"SerializeObject Exception:{e.Message}");
                return "";
            }
        }

        /// <summary>
        /// Returns default(T), which is null for reference types, when parsing fails; the log line
        /// includes the full input text and the target type.
        /// </summary>
        public T DeserializeObject<T>(string json_text)
        {
            try
            {
                return JsonConvert.DeserializeObject<T>(json_text, settings);
            }
            catch (Exception e)
            {
                logger.Error($"DeserializeObject Exception:{e.Message}, json_text:{json_text}, object type:{typeof(T)}");
                return default;
            }
        }

        /// <summary>
        /// 获取MD5的Hash值
        /// </summary>
        public string GetHashValue(string source)
        {
            using var md5Hash = MD5.Create();
            byte[] data = Encoding.UTF8.GetBytes(source);
            var hashData = md5Hash.ComputeHash(data);
            // BitConverter produces pairs such as "9E-10"; removing the dashes leaves a
            // 32-character uppercase hex string.
            return BitConverter.ToString(hashData).Replace("-", "");
        }

        public string ToChineseSimplified(string source)
        {
            // Null or empty input returns "" without calling into Win32.
            if (string.IsNullOrEmpty(source) || source.Length < 1)
            {
                return "";
            }
            return TransformChinese(source, LCMAP_SIMPLIFIED_CHINESE);
        }

        public string ToChineseTraditional(string source)
        {
            if (string.IsNullOrEmpty(source) || source.Length < 1)
            {
                return "";
            }
            return TransformChinese(source, LCMAP_TRADITIONAL_CHINESE);
        }

        /// <summary>
        /// The destination is a space-filled string of the source's length. It is passed as
        /// LCMapString's output buffer with that same length as its capacity, and that same string
        /// object is returned.
        /// </summary>
        private string TransformChinese(string source, int type)
        {
            string target = new String(' ', source.Length);
            LCMapString(LOCALE_SYSTEM_DEFAULT, type, source, source.Length, target, source.Length);
            return target;
        }

        /// <summary>
        /// Writes "&lt;lnkName&gt;.lnk" to the current user's desktop folder, pointing at exePath
        /// through a COM shell link. Missing targets or empty names are logged and ignored.
        /// </summary>
        public void CreateShortcut(string exePath, string lnkName)
        {
            if (!File.Exists(exePath))
            {
                logger.Error($"CreateShortcut {exePath} don't exists!");
                return;
            }

            if (string.IsNullOrEmpty(lnkName))
            {
                logger.Error($"CreateShortcut {lnkName} is null or empty!");
                return;
            }

            try
            {
                IShellLink link = (IShellLink)new ShellLink();
                link.SetDescription("My Description");
                link.SetPath(exePath);
                // The same COM object is cast to IPersistFile, which is what actually writes the
                // link to disk.
                var file = (System.Runtime.InteropServices.ComTypes.IPersistFile)link;
                var desktopPath = System.Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
                string desktopLnkPath = Path.Combine(desktopPath, lnkName + ".lnk");
                file.Save(desktopLnkPath, false);
            }
            catch (Exception e)
            {
                logger.Error($"CreateShortcut {exePath} exception: {e.Message}");
            }
        }

        /// <summary>
        /// Return values: 0 when batPath is empty (treated as nothing to do), -1 for a missing file
        /// or any exception, and otherwise the exit code of cmd.exe. If the user declines the
        /// elevation prompt, Start throws and the result is -1.
        /// </summary>
        public int RunBat(string batPath, out string errors)
        {
            errors = "";
            try
            {
                if (string.IsNullOrEmpty(batPath))
                {
                    logger.Debug("batPath is empty!");
                    return 0;
                }

                if (!File.Exists(batPath))
                {
                    errors = $"batPath:{batPath} don't exist!";
                    logger.Error("RunBat " + errors);
                    return -1;
                }

                using Process proc = new Process();
                var startInfo = proc.StartInfo;
                // Shell execution is required for the Runas verb to request elevation.
                startInfo.UseShellExecute = true;
                startInfo.FileName = "cmd.exe";
                if (!IsUserAnAdmin())
                {
                    logger.Debug("Runbat current process is NOT admin, set Verb = Runas");
                    startInfo.Verb = "Runas";
                }
                else
                {
                    logger.Debug("Runbat current process IS admin, dont' set Verb = Runas");
                }
                // The batch file receives "NOT_WAIT" as its first argument (%1).
                startInfo.ArgumentList.Add("/c");
                startInfo.ArgumentList.Add(batPath);
                startInfo.ArgumentList.Add("NOT_WAIT");
                startInfo.WindowStyle = ProcessWindowStyle.Hidden;
                proc.Start();
                //wait process to finish
                proc.WaitForExit();
                //get process exit code.
                return proc.ExitCode;
            }
            catch (Exception e)
            {
                errors = "exception:" + e.Message;
                logger.Error("RunBat " + errors);
                return -1;
            }
        }

        /// <summary>
        /// arguments are joined only for the log. Each element is passed separately after "/c", so
        /// {"taskkill","/f","/pid","42"} runs that command. Elevation is requested only when the
        /// process is not already admin and ruanAsAdmin is true.
        /// </summary>
        public int RunCmd(IEnumerable<string> arguments, bool ruanAsAdmin, out string errors)
        {
            errors = "";
            try
            {
                if (arguments == null || !arguments.Any())
                {
                    errors = "arguments is empty!";
                    logger.Error("RunCmd " + errors);
                    return -1;
                }

                var arg = string.Join(" ", arguments);
                logger.Debug($"RumCmd arguments:{arg}, ruanAsAdmin:{ruanAsAdmin}");
                var startInfo = new ProcessStartInfo();
                startInfo.FileName = "cmd.exe";
                if (!IsUserAnAdmin())
                {
                    string head = "RunCmd current process is NOT admin";
                    if (ruanAsAdmin)
                    {
                        logger.Debug(head + ", but runAsAdmin=true, set Verb = Runas");
                        startInfo.Verb = "Runas";
                    }
                    else
                    {
                        logger.Debug(head + ", but runAsAdmin=false, don't set Verb = Runas");
                    }
                }
                else
                {
                    logger.Debug("RunCmd current process IS admin, dont' set Verb = Runas");
                }
                startInfo.ArgumentList.Add("/c");
                arguments.ToList().ForEach(x => startInfo.ArgumentList.Add(x));
                startInfo.WindowStyle = ProcessWindowStyle.Hidden;
                // CreateNoWindow is honoured only when UseShellExecute is false, which is the case
                // whenever no verb was set.
                startInfo.CreateNoWindow = true;
                // The Runas verb takes effect only through the shell.
                startInfo.UseShellExecute = !string.IsNullOrEmpty(startInfo.Verb);
                using var process = Process.Start(startInfo);
                //wait process to finish
                process.WaitForExit();
                //get process exit code.
                return process.ExitCode;
            }
            catch (Exception e)
            {
                errors = "exception:" + e.Message;
                logger.Error("RunCmd " + errors);
                return -1;
            }
        }

        /// <summary>
        /// Despite the name, this blocks on Result and returns synchronously. It makes up to 3
        /// attempts, sleeping 2 s after each non-success status. It returns the body of the first
        /// 2xx response, otherwise the last "StatusCode：…" text. An exception stops at once with
        /// "Exception：…", so callers must inspect the string itself.
        /// </summary>
        public string HttpGetAsync(HttpClient client, string url)
        {
            try
            {
                // A client is created and disposed here only when the caller passes none; a
                // caller-supplied client is left undisposed.
                using var ownClient = client == null ? new HttpClient() : null;
                if (client == null)
                {
                    client = ownClient;
                }

                string msg = "";
                int retryTimes = 3;
                for (int i = 0; i < retryTimes; i++)
                {
                    var task = client.GetAsync(url);
                    var response = task.Result;
                    if (response.IsSuccessStatusCode)
                    {
                        return response.Content.ReadAsStringAsync().Result;
                    }

                    msg = $"StatusCode：{response.StatusCode}";
                    Thread.Sleep(2000);
                }
                return msg;
            }
            catch (Exception e)
            {
                return $"Exception：{e.Message}";
            }
        }

        /// <summary>
        /// Same retry and result rules as HttpGetAsync. A new JSON content object is built for
        /// every attempt. The default "" sends an empty body.
        /// </summary>
        public string HttpPostAsync(HttpClient client, string url, string paramJson = "")
        {
            try
            {
                using var ownClient = client == null ? new HttpClient() : null;
                if (client == null)
                {
                    client = ownClient;
                }
                string msg = "";
                int retryTimes = 3;
                for (int i = 0; i < retryTimes; i++)
                {
                    var content = new StringContent(paramJson, Encoding.UTF8, "application/json");
                    var task = client.PostAsync(url, content);
                    var response = task.Result;
                    if (response.IsSuccessStatusCode)
                    {
                        return response.Content.ReadAsStringAsync().Result;
                    }

                    msg = $"StatusCode：{response.StatusCode}";
                    Thread.Sleep(2000);
                }
                return msg;
            }
            catch (Exception e)
            {
                return $"Exception：{e.Message}";
            }
        }

        public bool IsDebugModel => isDebug;
    }
}
