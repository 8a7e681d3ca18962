/*
 * Builds a plugin's list-card view from a PluginBriefResult: the constructor copies the raw
 * fields, wraps each source functional in a FunctionDetail, then calls UpdateState, which sorts
 * those functions and derives the purchase label, charge-button visibility, expiry text and its
 * color. UpdateState overwrites the LeftSeconds taken from Expire, so the remaining time shown
 * comes from the functions rather than from the brief itself.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using torsavia.Abstract;

namespace torsavia.Service
{
    [System.Reflection.Obfuscation(Exclude = true)]
    public class PluginBrief : IPluginBrief
    {
        public PluginBrief(PluginBriefResult brief)
        {
            Id = brief.Id;
            Name = brief.Name;
            OriginName = brief.OriginName;
            Icon = brief.Icon;
            Version = brief.Version;
            KeyWords = brief.KeyWords;
            BriefDesc = brief.BriefDescription;
            DetailDesc = brief.Description;
            Categories = brief.Category;

            var functions = new List<FunctionDetail>();
            // Functionals must be non-null; each entry becomes one FunctionDetail, kept in source
            // order until UpdateState sorts them.
            foreach (var funcSource in brief.Functionals)
                functions.Add(new FunctionDetail(funcSource));
            Functions = functions;

            IsOnline = brief.IsOnline;
            IsCharge = brief.IsCharge;
            IsPay = brief.IsPay;
            IsTrial = brief.IsTrial;
            IsNeedDanmuServer = brief.IsNeedDanmuServer;
            LeftSeconds = Convert.ToInt64( brief.Expire);
            PluginType = brief.PluginType;
            ReleaseDate = brief.CreateTime.ToString("yyyy-MM-dd");
            UpdateState();
        }

        private void UpdateState()
        {
            // Sorting first makes the lookup below pick the lowest SortNumber among the functions
            // with a nonzero wallet.
            Functions = Functions.OrderBy(x => x.SortNumber).ToList();
            
            // 获取第一个有效的付费日期（时间，钱包）
            var firstValidFunc = Functions.FirstOrDefault(x => x.WalletLeft != 0);

            // LeftSeconds is 0 exactly when no such function was found, so the LeftSeconds > 0
            // branch below can use firstValidFunc without a null check.
            LeftSeconds = firstValidFunc == null ? 0 : firstValidFunc.WalletLeft;
            var validdate = firstValidFunc == null ? "0001-01-01" : firstValidFunc.ExpireDate.ToString("yyyy-MM-dd");

            // 展示付费状态
            if (!IsCharge)
            {
                ShowChargeButton = false;
                State = "购买";
                ExpireInfo = "";
                ExpireColor = "";
                return;
            }

            if (LeftSeconds <= 0)
            {
                // With no time left, the charge button shows only for a plugin that is paid or on
                // trial.
                ShowChargeButton = IsPay || IsTrial;
                State = "购买";
                ExpireInfo = "";
                ExpireColor = "";
            }
            else
            {
                ShowChargeButton = true;
                State = IsPay ? "续费" : "购买";

                // Other plugin types show an expiry date and turn yellow at 604800 seconds (7
                // days) or less; type "6" shows the first valid function's remaining hours and
                // minutes and turns yellow at 25200 seconds (7 hours) or less.
                if (PluginType != "6")
                {
                    ExpireInfo = "有效期至" + validdate;
                    if (LeftSeconds > 604800) ExpireColor = "#959595";
                    else ExpireColor = "#F2CB51";
                }
                else
                {
                    var left = GetWalletDuration(LeftSeconds);
                    ExpireInfo = firstValidFunc.Name + "剩余时长" + left;
                        if (LeftSeconds > 25200) ExpireColor = "#959595";
                    else ExpireColor = "#F2CB51";
                }
            }
        }

        /// <summary>
        /// Same hour and minute folding as the goods duration: 3661 gives 1小时1分钟 and 90000 gives
        /// 25小时; zero gives 0分钟, while a nonzero value under 60 seconds yields an empty string.
        /// </summary>
        string GetWalletDuration(long wallet)
        {
            if (wallet == 0) return "0分钟";

            var desc = "";
            var span = TimeSpan.FromSeconds(wallet);
            var hours = span.Days * 24 + span.Hours;
            if (hours != 0) desc += string.Format("{0}小时", hours);
            if (span.Minutes != 0) desc += string.Format("{0}分钟", span.Minutes);
            return desc;
        }

        public string Id { get; }
        public string Name { get; }
        public string OriginName { get; }
        public string Icon { get; }
        public string Version { get; }
        public string KeyWords { get; }
        public string BriefDesc { get; }
        public string DetailDesc { get; }
        public IEnumerable<string> Categories { get; }
        public IEnumerable<IFunctionDetail> Functions { get; private set; }
        public bool IsOnline { get; }
        public bool IsCharge { get; }
        public bool IsPay { get; }
        public bool IsTrial { get; }
        public bool IsNeedDanmuServer { get; }

        public bool ShowChargeButton { get; private set; }
        public bool ShowStartButton { get; set; }
        /// <summary>
        /// 单位秒
        /// </summary>
        public long LeftSeconds { get; private set; }
        public string ExpireInfo { get; private set; }
        public string ExpireColor { get; private set; }
        public string State { get; set; }
        public string PluginType { get; }
        public string ReleaseDate { get; }
    }
}
