/*
 * Checks that the shipped appsettings.json fills every network endpoint, that DownloadService
 * handles a missing folder and overwrites on unzip, that CheckService downloads again a CEF file
 * that exists but is empty, and that LocalStorage keeps a value across instances. Each test gets
 * its own TempDir, deleted in Dispose; XDG_CONFIG_HOME is pointed into it so application data
 * lands there too.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Calabash.App.Common;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using torsavia.Abstract;
using torsavia.Service;
using torsavia.Service.Common;
using Xunit;

namespace torsavia.Tests
{
    public class ServiceTests : IDisposable
    {
        private readonly TempDir temp = new TempDir();

        public void Dispose()
        {
            this.temp.Dispose();
        }

        [Fact]
        public void ShippedSettingsBindEveryEndpoint()
        {
            var settings = new ConfigurationBuilder().AddJsonFile(Path.Combine(AppContext.BaseDirectory, "appsettings.json")).Build();
            var network = new NetwrokConfiguration(settings);
            foreach (var property in typeof(INetworkConfiguration).GetProperties())
            {
                // The cast assumes every property is a string; the property name becomes the
                // failure message.
                Assert.False(string.IsNullOrEmpty((string)property.GetValue(network)), property.Name);
            }
        }

        [Fact]
        public void DownloadServiceListsNothingInAMissingFolderAndUnzipOverwrites()
        {
            var download = new DownloadService(new NullLogs(), null);
            // A folder that does not exist must yield an empty list rather than an exception.
            Assert.Empty(download.ListAllFiles(Path.Combine(this.temp.Path, "missing")));

            var zip = Path.Combine(this.temp.Path, "data.zip");
            using (var archive = ZipFile.Open(zip, ZipArchiveMode.Create))
            using (var writer = new StreamWriter(archive.CreateEntry("bin/a.txt").Open()))
            {
                writer.Write("new");
            }
            var target = Path.Combine(this.temp.Path, "data");
            Directory.CreateDirectory(Path.Combine(target, "bin"));
            // The file already holds "old", so the unzip must overwrite it to read "new"
            // afterwards.
            File.WriteAllText(Path.Combine(target, "bin", "a.txt"), "old");

            Assert.True(download.UnzipFile(zip, target));
            Assert.Equal("new", File.ReadAllText(Path.Combine(target, "bin", "a.txt")));
            // The only file sits in the bin subfolder, so listing must descend into subfolders.
            Assert.Single(download.ListAllFiles(target));
        }

        [Fact]
        public void CheckCefDownloadsAnEmptyCloudFileAgain()
        {
            using (new EnvScope("XDG_CONFIG_HOME", this.temp.Path))
            using (var server = new HttpListener())
            {
                var url = $"http://127.0.0.1:{FreePort.GetAvailablePort()}/";
                server.Prefixes.Add(url);
                server.Start();
                // The listener answers exactly one request; the Wait below proves that the
                // download really happened.
                var serve = Task.Run(() =>
                {
                    var context = server.GetContext();
                    context.Response.OutputStream.Write(Encoding.UTF8.GetBytes("cef"));
                    context.Response.Close();
                });
                var cef = Path.Combine(this.temp.Path, "torsavia", "runtime", "cef", "64bit");
                Directory.CreateDirectory(Path.Combine(cef, "bin"));
                // A zero-byte local file must count as needing a download, not as present.
                File.WriteAllBytes(Path.Combine(cef, "bin", "libcef.dll"), new byte[0]);
                var config = new ZipFileModel();
                // The manifest key uses the platform separator so it matches the local relative
                // path.
                config.Manifest[Path.Combine("bin", "libcef.dll")] = new FileModel { Url = url + "libcef.dll" };
                var http = new ServiceCollection().AddHttpClient().BuildServiceProvider().GetRequiredService<IHttpClientFactory>();
                var check = new CheckService(new NullLogs(), null, new DownloadService(new NullLogs(), new NetworkService(http)), new CefConfig(config));

                Assert.True(check.CheckCef(out _));
                Assert.True(serve.Wait(TestHost.Timeout));
                Assert.Equal("cef", File.ReadAllText(Path.Combine(cef, "bin", "libcef.dll")));
            }
        }

        [Fact]
        public void LocalStorageKeepsAValueAcrossInstances()
        {
            using (new EnvScope("XDG_CONFIG_HOME", this.temp.Path))
            {
                // Proves ApplicationData now follows XDG_CONFIG_HOME, so the stored value stays
                // inside the temp folder.
                Assert.StartsWith(this.temp.Path, Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData));
                Assert.True(new LocalStorage(new NullLogs()).SetValue("torsavia", "deviceId", "d-1"));
                // A second instance reads the value, so it must come from storage rather than
                // memory.
                Assert.True(new LocalStorage(new NullLogs()).GetValue("torsavia", "deviceId", out string value));
                Assert.Equal("d-1", value);
            }
        }
    }

    /// <summary>
    /// Hands CheckService the CEF manifest that the download server would give.
    /// </summary>
    sealed class CefConfig : IPluginConfigService
    {
        private readonly ZipFileModel config;

        public CefConfig(ZipFileModel config)
        {
            this.config = config;
        }

        /// <summary>
        /// Gives no list of files to update, only the manifest.
        /// </summary>
        public object GetCefConfig(out List<string> updateFiles)
        {
            updateFiles = null;
            return this.config;
        }

        public string GetPluginConfigVersion(string pluginId, out string betaVersion) => throw new NotSupportedException();
        public object GetPluginInstallConfig(string pluginId, bool isBeta, out string errors) => throw new NotSupportedException();
    }
}
