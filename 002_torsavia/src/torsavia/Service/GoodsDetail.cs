/*
 * Turns a GoodsResult into display text for one purchasable item: the constructor copies the raw
 * fields, derives a duration label and a per-unit price label from Days and Wallet, and formats
 * the payable price with a ￥ sign and two decimals. A nonzero Wallet switches both labels from day
 * or month wording to hour and minute wording, so Wallet is set before either helper runs.
 */
using System;
using System.Collections.Generic;
using torsavia.Abstract;

namespace torsavia.Service
{
    [System.Reflection.Obfuscation(Exclude = true)]
    public class GoodsDetail : IGoodsDetail
    {
        public GoodsDetail(GoodsResult goods)
        {
            Id = goods.Id;
            Name = goods.Name;
            Description = goods.Description;
            Days = goods.Days;
            Wallet = Convert.ToInt64(goods.WalletValue);
            Duration = GetDuration(Days, Wallet);
            PerPrice = GetPerPrice(goods.PerPrice, Wallet);
            PayablePrice = string.Format("￥{0:N2}", goods.UnitPrice);
            Functions = goods.Functionals;
            IsNew = goods.IsNew;
            IsOnline = goods.IsOnline;
        }

        /// <summary>
        /// Drops trailing zeros by stepping down the precision: 2.0 goes "2.00", then "2.0", then
        /// "2"; 2.5 ends as "2.5"; a two-decimal form ending in any other digit is cut to one
        /// decimal. A price of zero or below gives an empty string.
        /// </summary>
        private string GetPerPrice(double price, long wallet)
        {
            // 例如：2.0 => 2元/小时 
            // 例如：88.0 => 88元/月 
            var perPrice = "";
            if(price > 0)
            {
                var value = string.Format("{0:N2}", price);
                if(value.EndsWith("0"))
                {
                    value = string.Format("{0:N1}", price);
                    if(value.EndsWith("0"))
                    {
                        value = string.Format("{0:N0}", price);
                    }
                }
                else
                {
                    value = string.Format("{0:N1}", price);
                }
                var unit = wallet == 0 ? "月" : "小时";
                perPrice = value + "元/" + unit;
            }
            return perPrice;

        }
        private string GetDuration(int days, long wallet)
        {
            // Wallet counts seconds: 5400 gives 1小时30分钟 and 90000 gives 25小时, because whole days
            // are folded into hours; leftover seconds are dropped.
            if (wallet != 0)
            {
                //  小时 + 分钟
                var desc = "";
                var span = TimeSpan.FromSeconds(wallet);
                var hours = span.Days * 24 + span.Hours;
                if (hours != 0) desc += string.Format("{0}小时", hours);
                if (span.Minutes != 0) desc += string.Format("{0}分钟", span.Minutes);
                return desc;
            }

            if (days < 30) return string.Format("{0}天", days);

            // 例如 30天、90天、180天 
            var months = days / 30;
            // Integer division, so 45 days shows as 1个月.
            return string.Format("{0}个月", months);
        }

        public string Id { get; private set; }
        public string Name { get; private set; }
        public string Description { get; private set; }
        public int Days { get; private set; }
        public long Wallet { get; private set; }
        public string Duration { get; private set; }
        public string PerPrice { get; private set; }
        public string PayablePrice { get; private set; }
        public IEnumerable<string> Functions { get; }
        public bool IsNew { get; private set; }
        public bool IsOnline { get; private set; }
    }
}
