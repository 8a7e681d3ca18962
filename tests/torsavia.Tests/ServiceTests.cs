using System;
using System.IO;
using System.IO.Compression;
using Microsoft.Extensions.Configuration;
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
                Assert.False(string.IsNullOrEmpty((string)property.GetValue(network)), property.Name);
            }
        }

        [Fact]
        public void DownloadServiceListsNothingInAMissingFolderAndUnzipOverwrites()
        {
            var download = new DownloadService(new NullLogs(), null);
            Assert.Empty(download.ListAllFiles(Path.Combine(this.temp.Path, "missing")));

            var zip = Path.Combine(this.temp.Path, "data.zip");
            using (var archive = ZipFile.Open(zip, ZipArchiveMode.Create))
            using (var writer = new StreamWriter(archive.CreateEntry("bin/a.txt").Open()))
            {
                writer.Write("new");
            }
            var target = Path.Combine(this.temp.Path, "data");
            Directory.CreateDirectory(Path.Combine(target, "bin"));
            File.WriteAllText(Path.Combine(target, "bin", "a.txt"), "old");

            Assert.True(download.UnzipFile(zip, target));
            Assert.Equal("new", File.ReadAllText(Path.Combine(target, "bin", "a.txt")));
            Assert.Single(download.ListAllFiles(target));
        }

        [Fact]
        public void LocalStorageKeepsAValueAcrossInstances()
        {
            using (new EnvScope("XDG_CONFIG_HOME", this.temp.Path))
            {
                Assert.StartsWith(this.temp.Path, Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData));
                Assert.True(new LocalStorage(new NullLogs()).SetValue("torsavia", "deviceId", "d-1"));
                Assert.True(new LocalStorage(new NullLogs()).GetValue("torsavia", "deviceId", out string value));
                Assert.Equal("d-1", value);
            }
        }
    }
}
