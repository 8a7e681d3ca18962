/*
 * Starts a helper process named "daemon.exe" and stops it again through named system objects.
 * `DefaultDaemonStartupArgumentProvider` supplies the mutex, exit-event and shared-memory names
 * when no other provider is registered. The constructor resolves these names, then checks the
 * daemon install state, downloading it if needed. If that succeeds, `RunDaemon` runs on the thread
 * pool: it launches the executable with the three names as arguments, unless the named mutex
 * already exists, and then sets the static `daemon_ready`. `Dispose` reads `daemon_ready`: if
 * startup has finished, it signals the exit event and waits up to 10 s for the daemon's mutex.
 */
using Calabash.Common;
using torsavia.Abstract;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace torsavia.Service.Implement
{
    /// <summary>
    /// Fixed system-wide names used when no `IDaemonStartupArgumentProvider` is registered; the
    /// daemon receives the same names on its command line.
    /// </summary>
    public class DefaultDaemonStartupArgumentProvider : IDaemonStartupArgumentProvider
    {
        public string AppMutexName => "torsavia.daemon.service.livetool.host";

        public string ExitEventName => "torsavia.daemon.service.livetool.exit";

        public string ShareMemoryName => "torsavia.daemon.service.livetool.daemon";
    }

    [Inject(LifetimeType.Singleton)]
    public class DanmuSessionFactory : IDanmuSessionFactory, IDisposable
    {
        private readonly ILogger logger;
        private readonly IDaemonDownloadService daemonDownloadService;
        private readonly IDownloadService downloadService;
        private string app_mutex_name;
        private string exit_eventName;
        private string share_memory_name;


        /// <summary>
        /// Lets `Dispose` act only on its first call.
        /// </summary>
        private bool dispose =false;

        public DanmuSessionFactory(ILoggerProvider loggerProvider, IDaemonDownloadService daemonDownloadService, IDownloadService downloadService, ICalabashServiceProvider serviceProvider)
        {
            this.logger = loggerProvider.GetLogger("DanmuSessionFactory");
            this.daemonDownloadService = daemonDownloadService;
            this.downloadService = downloadService;
            // A null result falls back to `DefaultDaemonStartupArgumentProvider`.
            var startArgsProvider = serviceProvider.GetService<IDaemonStartupArgumentProvider>();
            if (startArgsProvider == null)
                startArgsProvider = new DefaultDaemonStartupArgumentProvider();
            app_mutex_name = startArgsProvider.AppMutexName;
            exit_eventName = startArgsProvider.ExitEventName;
            share_memory_name = startArgsProvider.ShareMemoryName;
            // The state check and any download run on the constructing thread; only `RunDaemon`
            // moves to the thread pool.
            CheckDaemon();
        }

        private void CheckDaemon()
        {
            if (daemonDownloadService.IsDaemonRightState())
            {
                Task.Run(RunDaemon);
            }
            else
            {
                // If the download fails, `RunDaemon` never runs, and `daemon_ready` stays unset.
                if (daemonDownloadService.DownloadDaemon())
                {
                    Task.Run(RunDaemon);
                }
            }
        }

        /// <summary>
        /// Static, so all instances share one flag that marks the end of a `RunDaemon` call.
        /// </summary>
        static System.Threading.ManualResetEvent daemon_ready = new System.Threading.ManualResetEvent(false);

        private void RunDaemon()
        {
            if (!DaemonIsRunning)
            {
                var paras = $"--app-mutex-name={app_mutex_name} --exit-event-name={exit_eventName} --share-memory-name={share_memory_name}";
                downloadService.StartExe(DaemonDownloadService.DAEMON_PATH, "daemon.exe", paras);
            }
            // Set whether or not a new process was started, so `Dispose` can tell that startup has
            // finished.
            daemon_ready.Set();
        }

        private bool DaemonIsRunning
        {
            get
            {
                // `created` is false when a mutex with this name already exists, which is read as
                // the daemon running. If this call created it, the mutex is released and closed
                // straight away so the name is left free.
                var mutex = new System.Threading.Mutex(true, app_mutex_name, out bool created);
                if (created)
                {
                    mutex.ReleaseMutex();
                }
                mutex.Dispose();
                mutex.Close();
                return !created;
            }
        }

        public void Dispose()
        {
            if (!dispose)
            {
                dispose = true;
                // `WaitOne(0)` tests the event without blocking. Unset means `RunDaemon` has not
                // finished, so this branch only sets the event and does not call `StopDaemon`.
                if (!daemon_ready.WaitOne(0))
                {
                    //守护进程启动线程占用 要等待释放 daemon_ready后 继续执行退出
                    daemon_ready.Set();
                }
                else
                {
                    //不用等待 直接结束退出守护进程
                    this.StopDaemon();
                }
            }
        }

        private void StopDaemon()
        {
            // Does nothing when no mutex with the daemon's name exists.
            if (System.Threading.Mutex.TryOpenExisting(app_mutex_name, out System.Threading.Mutex mutex))
            {
                if (EventWaitHandle.TryOpenExisting(exit_eventName, out var exit_event))
                {
                    // The named exit event is how the daemon is told to shut down.
                    exit_event.Set();
                    exit_event.Dispose();
                }
                // Exceptions from the wait or release, such as `AbandonedMutexException`, are
                // swallowed so that `Dispose` does not throw.
                try
                {
                    // Released only when the wait got it; the handle is closed either way.
                    if (mutex.WaitOne(10000))
                    {
                        mutex.ReleaseMutex();
                    }
                }
                catch { }
                finally
                {
                    mutex.Dispose();
                    mutex.Close();
                }
            }
        }
    }
}
