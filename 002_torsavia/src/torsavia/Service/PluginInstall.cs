/*
 * Plain data shapes for a plugin install configuration: PluginInstallConfig groups zip archives
 * for 64-bit, 32-bit, data and common content plus named attachments, each ZipFileModel pairs its
 * archive's FileModel with a manifest of further FileModels, and each FileModel pairs a URL with a
 * hash.
 */
using Calabash.Common;
using System;
using System.Collections.Generic;
using torsavia.Abstract;
using torsavia.Common;

namespace torsavia.Service
{
    public class PluginInstallConfig
    {
        public string PluginId { get; set; }
        public string FriendName { get; set; }
        public string Version { get; set; }
        public bool IsBeta { get; set; }
        public Dictionary<string, List<string>> Modules { get; set; }
        public ZipFileModel Bit64 { get; set; }
        public ZipFileModel Bit32 { get; set; }
        public ZipFileModel Data { get; set; }
        public ZipFileModel Common { get; set; }
        public Dictionary<string, AttachModel> Attach { get; set; }
        public Dictionary<string, ZipFileModel> AttachItems { get; set; }
    }

    public class ZipFileModel
    {
        /// <summary>
        /// Name, Zip and Manifest start as an empty string, an empty FileModel and an empty
        /// dictionary, so none of them is null on a fresh instance.
        /// </summary>
        public ZipFileModel()
        {
            Name = "";
            Zip = new FileModel();
            Manifest = new Dictionary<string, FileModel>();
        }
        public string Name { get; set; }
        public FileModel Zip { get; set; }
        public Dictionary<string, FileModel> Manifest { get; set; }

    }
    public class FileModel
    {
        public string Url { get; set; }
        public string Hash { get; set; }
    }

    public class AttachModel
    {
        public string Name { get; set; }
        public string Category { get; set; }
        public bool RequireAdministrator { get; set; }
        public string Install { get; set; }
        public string Uninstall { get; set; }
    }
}
