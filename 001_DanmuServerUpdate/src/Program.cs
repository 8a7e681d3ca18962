/*
 * Unpacks an updater executable embedded in this assembly, launches it and waits for it to report
 * readiness or exit. Main parses key=value command-line arguments into commandArgs and sets
 * is_debug from them. It then finds the running executable's folder and writes the embedded
 * updater there. RunUpdate starts the updater with a fresh named event and this process's id, then
 * blocks on that event and the process handle. The static log collects progress and errors and is
 * saved to logs/host-update.log only in debug mode.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;

namespace DanmuServerUpdate
{
    class Program
    {
        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        static extern uint GetModuleFileName([In] IntPtr hModule, [Out] StringBuilder lpFilename, [In][MarshalAs(UnmanagedType.U4)] int nSize);

        [DllImport("kernel32.dll")]
        static extern IntPtr CreateEvent(IntPtr lpEventAttributes, bool bManualReset,
       bool bInitialState, string lpName);

        [DllImport("kernel32.dll")]
        static extern IntPtr SetEvent(IntPtr hEvent);

        [DllImport("kernel32.dll")]
        public static extern UInt32 WaitForSingleObject(IntPtr hHandle, UInt32 dwMilliseconds);

        [DllImport("kernel32.dll")]
        public static extern UInt32 WaitForMultipleObjects(UInt32 nCount, IntPtr[] lpHandles, bool bWaitAll, UInt32 dwMilliseconds);
        /// <summary>
        /// Set by Main before RunUpdate reads them; current_path keeps its trailing separator so it
        /// can be combined directly.
        /// </summary>
        static string danmu_update_exe_file_name = null;
        static string current_path = null;
        static bool is_debug = false;
        static string debug_args_name = "--debug";
        /// <summary>
        /// Holds the last value seen for each key; arguments without exactly one '=' never reach
        /// it.
        /// </summary>
        static readonly Dictionary<string, string> commandArgs = new Dictionary<string, string>();
        [STAThread]
        [Obfuscation(Exclude = true)]
        public static void Main(string[] args)
        {
            try
            {
                // "--debug=true" splits into two parts and is kept, while "a=b=c" yields three
                // parts and "--debug=" yields one, so both are dropped.
                var argsList = Environment.GetCommandLineArgs().Select(p => p.Split('=', StringSplitOptions.RemoveEmptyEntries)).Where(p => p.Length == 2).ToList();

                argsList.ForEach(p =>
                {
                    var key = p[0]; //获得key的值
                    var value = p[1];
                    // TryAdd fails on a repeated key, so the later occurrence overwrites the
                    // earlier one.
                    if (!commandArgs.TryAdd(key, value))
                    { //如果不存在就添加，存在就修改
                        commandArgs[key] = value;
                    }
                });



                is_debug = false;
                // Debug mode needs both the key and a bool.TryParse-able value, so "--debug=yes"
                // leaves it off.
                if (commandArgs.TryGetValue(debug_args_name, out var debug) && bool.TryParse(debug, out var isDebug))
                {
                    is_debug = isDebug;
                }


                StringBuilder fileNameB = new StringBuilder(1024);
                // A null module handle asks for the path of the current process's executable, read
                // into a buffer of at most 1024 characters.
                uint retnLength = GetModuleFileName(IntPtr.Zero, fileNameB, fileNameB.Capacity);
                var cfileName = fileNameB.ToString();
                var fileName = Path.GetFileName(cfileName);
                // Removing the file name from the full path leaves the directory with its trailing
                // separator.
                current_path = cfileName.Replace(fileName, "");

                if (is_debug)
                {
                    string logPath = Path.Combine(current_path, "logs");
                    if (!Directory.Exists(logPath))
                    {
                        Directory.CreateDirectory(logPath);
                    }
                }


                danmu_update_exe_file_name = Path.Combine(current_path, "danmu-server-update.exe");
                // Any copy left by an earlier run is removed before the embedded one is written.
                if (File.Exists(danmu_update_exe_file_name))
                {
                    File.Delete(danmu_update_exe_file_name);
                }
               

                // First throws when no resource name matches; the catch below records that in the
                // log.
                var resource_update_exe = typeof(Program).Assembly.GetManifestResourceNames().Where(p => p.EndsWith("danmu-server-update.exe")).First();

                var s = typeof(Program).Assembly.GetManifestResourceStream(resource_update_exe);
                using (s)
                using (FileStream fs = File.Create(danmu_update_exe_file_name))
                {
                    s.CopyTo(fs);
                    fs.Flush();
                    fs.Close();
                    s.Close();
                    // Existence is checked again after the stream is copied and closed, and only
                    // then is the updater started.
                    log.AppendLine($"Create Update ExE File Result = {File.Exists(danmu_update_exe_file_name)}");
                    if (File.Exists(danmu_update_exe_file_name))
                    {
                        RunUpdate();
                    }            

                }
            }
            catch (Exception ex)
            {
                // Failures anywhere in Main, including inside RunUpdate, end up here instead of
                // escaping.
                log.AppendLine("----------------------------ERROR---------------------------------");
                log.AppendLine(ex.Message);
                log.AppendLine(ex.StackTrace);
                log.AppendLine("----------------------------ERROR---------------------------------");
            }

            // Writes the full log again after RunUpdate returns, replacing the copy written before
            // the wait.
            if (is_debug)
            {
                string logPath = Path.Combine(current_path ?? "", "logs", "host-update.log");
                File.WriteAllText(logPath, log.ToString());
            }
        }
        static StringBuilder log = new StringBuilder();
        /// <summary>
        /// True when this process runs as 64-bit, because pointers are then 8 bytes.
        /// </summary>
        private static bool IsBit64
        {
            get { return IntPtr.Size == 8; }
        }

        private static void RunUpdate()
        {
            // Format "N" gives 32 hex digits with no dashes; the same string names the event and
            // is passed in --ready-eventname.
            var uguid = Guid.NewGuid().ToString("N");
            var pid = Process.GetCurrentProcess().Id;
            string arch = IsBit64 ? "64bit" : "32bit";
            var exe_file_name = Process.GetCurrentProcess().MainModule.FileName;

            ProcessStartInfo startInfo = new ProcessStartInfo();

            startInfo.FileName = danmu_update_exe_file_name;
            // The raw debug value is forwarded even when it did not parse as a bool.
            if (commandArgs.ContainsKey(debug_args_name))
            {
                startInfo.ArgumentList.Add($"{debug_args_name}=" + commandArgs[debug_args_name]);
            }

            // Debug mode selects the development settings file; otherwise the release one is used.
            var config_url = is_debug ? "https://settings.belrano.example/danmu-server/host_update_dev.json" : "https://settings.belrano.example/danmu-server/host_update.json";


            startInfo.ArgumentList.Add("--arch=" + arch);
            startInfo.ArgumentList.Add("--config-url=" + config_url);
            startInfo.ArgumentList.Add("--ready-eventname=" + uguid);
            startInfo.ArgumentList.Add("--pid=" + pid);

            // The log is written here, before the wait below, which lasts as long as the updater
            // runs without signaling.
            if (is_debug)
            {
                string logPath = Path.Combine(current_path ?? "", "logs", "host-update.log");
                File.WriteAllText(logPath, log.ToString());
            }

            // A manual-reset, initially unsignaled event, created before the process starts so the
            // name given to the updater already refers to it.
            var eventHandle = CreateEvent(IntPtr.Zero, true, false, uguid);
            var process = Process.Start(startInfo);
            if (process != null)
            {
                // UInt32.MaxValue is INFINITE, so this blocks until the updater sets the event or
                // exits, whichever comes first; an updater that dies without signaling ends the wait.
                WaitForMultipleObjects(2, new[] { eventHandle, process.Handle }, false, UInt32.MaxValue);
            }
        }
    }
}
