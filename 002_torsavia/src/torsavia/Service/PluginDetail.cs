/*
 * Holds a plugin's detail-page data: the constructor copies the fields of a PluginDetailResult,
 * while BetaVersion, FileSize, IsCharge, IsPay, ShowChargeButton and LeftSeconds are left for
 * callers to set. Assigning ExpireInfo recomputes State from LeftSeconds and IsPay, so those two
 * must be set before ExpireInfo for the label to be current.
 */
using System;
using System.Collections.Generic;
using torsavia.Abstract;

namespace torsavia.Service
{
    [System.Reflection.Obfuscation(Exclude = true)]
    public class PluginDetail : IPluginDetail
    {
        public PluginDetail(PluginDetailResult detail)
        {
            Id = detail.Id;
            Name = detail.Name;
            OriginName = detail.OriginName;
            Icon = detail.Icon;
            Version = detail.Version;
            Categories = detail.Category;
            ResourceUrl = detail.ResourceUrl;
            ObsMinVersion = detail.ObsMinVersion;
            ObsMaxVersion = detail.ObsMaxVersion;
            Pictures = detail.PreviewImages;
            Description = detail.Description;
            GuideUrl = detail.GuideUrl;
            OfficialUrl = detail.Official;
            Author = detail.Author;
            IsOnline = detail.IsOnline;
            IsHot = detail.IsHot;
            IsNeedReboot = detail.IsNeedReboot;
            IsNeedDanmuServer = detail.IsNeedDanmuServer;
            PluginType = detail.PluginType;
        }

        public string Id { get; private set; }
        public string Name { get; private set; }
        public string OriginName { get; private set; }
        public string Icon { get; private set; }
        public string Version { get; set; }
        public string BetaVersion { get; set; }
        public IEnumerable<string> Categories { get; private set; }
        public string FileSize { get; set; }
        public string ResourceUrl { get; private set; }
        public string ObsMinVersion { get; private set; }
        public string ObsMaxVersion { get; private set; }
        public IEnumerable<string> Pictures { get; private set; }
        public string Description { get; private set; }
        public string GuideUrl { get; private set; }
        public string OfficialUrl { get; private set; }
        public string Author { get; private set; }
        public bool IsOnline { get; private set; }
        public bool IsHot { get; private set; }
        public bool IsNeedReboot { get; private set; }
        public bool IsNeedDanmuServer { get; private set; }
        public string PluginType { get; private set; }
        public bool IsCharge { get; set; }
        public bool IsPay { get; set; }
        public bool ShowChargeButton { get; set; }
        public long LeftSeconds { get; set; }
        
        private string expireInfo;
        public string ExpireInfo {
            get
            {
                return expireInfo;
            }
            set
            {
                // Strips the plugin's own name from the text, e.g. with Name "X", "X剩余时长3小时"
                // becomes "剩余时长3小时"; value must be non-null and Name non-empty, since
                // string.Replace throws on a null or empty search string.
                expireInfo = value.Replace(Name, "");
                UpdateState();
            }
        }

        /// <summary>
        /// A positive LeftSeconds together with IsPay gives the renewal label 续费购买; zero, negative
        /// or unpaid gives 立即购买.
        /// </summary>
        private void UpdateState()
        {
            if (LeftSeconds <= 0) State = "立即购买";
            else State = IsPay ? "续费购买" : "立即购买";
        }

        public string State { get; set; }
        /// <summary>
        /// Built on each read, so it follows later changes to Version.
        /// </summary>
        public string PluginInfo {
            get
            {
                return $"版本：{Version}";
            }
        }
        
        
    }
}
