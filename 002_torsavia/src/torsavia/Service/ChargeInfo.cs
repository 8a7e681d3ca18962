/*
 * Turns a ChargeResult into the read-only IChargeInfo shape: plugin identity fields are copied,
 * and each goods entry and each functional entry is wrapped in its own detail object.
 * FunctionDetail does the same mapping for one FunctionResult, taking Id from FunctionalId and
 * WalletLeft from ExpireValue.
 */
using torsavia.Abstract;
using System;
using System.Collections.Generic;
using System.Reflection;

namespace torsavia.Service
{
    [Obfuscation(Exclude = true)]
    public class ChargeInfo : IChargeInfo
    {
        public ChargeInfo(ChargeResult charge)
        {
            this.PluginId = charge.PluginId;
            this.PluginName = charge.PluginName;
            this.PluginType = charge.PluginType;
            // 商品
            var goodsList = new List<IGoodsDetail>();
            // Goods and Functionals must not be null, since foreach over null throws; empty
            // collections give empty lists, and source order is kept.
            foreach(var item in charge.Goods)
            {
                goodsList.Add(new GoodsDetail(item));
            }
            this.GoodsList = goodsList;
            // 功能
            var functionList = new List<IFunctionDetail>();
            foreach (var item in charge.Functionals)
            {
                functionList.Add(new FunctionDetail(item));
            }
            this.FunctionList = functionList;
        }

        public string PluginId { get; private set; }

        public string PluginName { get; private set; }

        public string PluginType { get; private set; }

        public IEnumerable<IGoodsDetail> GoodsList { get; private set; }

        public IEnumerable<IFunctionDetail> FunctionList { get; private set; }
    }

    [Obfuscation(Exclude = true)]
    public class FunctionDetail : IFunctionDetail
    {
        public FunctionDetail(FunctionResult function)
        {
            this.Id = function.FunctionalId;
            this.PluginId = function.PluginId;
            this.Name = function.Name;
            this.Description = function.Description;
            this.Icon = function.Icon;
            this.SortNumber = function.SortNumber;            
            // Convert.ToInt64 throws when the value is outside long's range or cannot be
            // converted, which aborts the whole construction.
            this.WalletLeft = Convert.ToInt64(function.ExpireValue);
            this.ExpireDate = function.Expire;
        }

        public string Id { get; private set; }

        public string PluginId { get; private set; }

        public string Name { get; private set; }

        public string Description { get; private set; }

        public string Icon { get; private set; }

        public int SortNumber { get; private set; }

        public long WalletLeft { get; private set; }

        public DateTime ExpireDate { get; }
    }
}
