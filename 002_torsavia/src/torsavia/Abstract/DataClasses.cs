/*
 * Plain property-bag types with no logic of their own, filled from serialized data and read by
 * other code. PluginConfigureResult nests most deeply: it holds a ConsoleConfigureResult and four
 * ZipConfigureResult values, each pairing one FileConfigureResult (a Url and a Hash) for the
 * archive with a Manifest dictionary of further FileConfigureResult entries. ChargeResult and
 * PluginBriefResult carry lists of FunctionResult, and ChargeResult also carries GoodsResult
 * items. No property has an initializer or check, so any of them stays null or default unless it
 * is set.
 */
using System;
using System.Collections.Generic;

namespace torsavia.Abstract
{
	public class HostConfigureResult
	{
		public string Host { get; set; }
		public string[] List { get; set; }
	}

	public class PluginConfigureResult
	{
		public string Version { get; set; }

		public string Plugin_Id { get; set; }

		public string Friend_Name { get; set; }

		/// <summary>
		/// Each string key maps to a list of strings; with no initializer the dictionary itself is
		/// null until assigned.
		/// </summary>
		public Dictionary<string , List<string> > Modules { get; set; }

		public ConsoleConfigureResult Console { get; set; }

		/// <summary>
		/// All four share the ZipConfigureResult shape, so they differ only by which property holds
		/// them.
		/// </summary>
		public ZipConfigureResult Bit64 { get; set; }
		public ZipConfigureResult Bit32 { get; set; }
		public ZipConfigureResult Data { get; set; }
		public ZipConfigureResult Common { get; set; }

	}

	public class ConsoleConfigureResult
	{
		public string Entry_File { get; set; }
		public string Update_Url { get; set; }
		public int Type { get; set; }
	}

	public class ZipConfigureResult
	{
		public FileConfigureResult Zip { get; set; }
		/// <summary>
		/// Each manifest entry has its own Url and Hash, separate from those of Zip.
		/// </summary>
		public Dictionary<string , FileConfigureResult> Manifest { get; set; }

	}

	public class FileConfigureResult
	{
		public string Url { get; set; }
		public string Hash { get; set; }
	}

	public class Error
	{
		public string Code { get; set; }
		public string Description { get; set; }
	}

	public class Country
	{
		public string Id { get; set; }
		public string Name { get; set; }
		public string EN_Name { get; set; }
		public string Code { get; set; }
	}

	public class AuthorityResult
	{
		public string PluginId { get; set; }
		public string FunctionalId { get; set; }
		public string UserId { get; set; }
		public string Expire { get; set; }
		public string Date { get; set; }
		/// <summary>
		/// Invaild is a double, unlike the string Expire and Date beside it.
		/// </summary>
		public double Invaild { get; set; }
	}

	public class PluginBriefResult
	{
		public string Id { get; set; }
		public string Name { get; set; }
		public int Count { get; set; }
		public string OriginName { get; set; }
		public string Icon { get; set; }
		public string KeyWords { get; set; }
		public string BriefDescription { get; set; }
		public string Description { get; set; }
		public string Version { get; set; }
		/// <summary>
		/// Size is an int here but a long in PluginDetailResult, so this type holds only values
		/// within Int32 range.
		/// </summary>
		public int Size { get; set; }
		public string ResourceUrl { get; set; }
		public string PluginType { get; set; }
		public List<string> Category { get; set; }
		public bool IsOnline { get; set; }
		public bool IsCharge { get; set; }
		public bool IsPay { get; set; }
		public bool IsTrial { get; set; }
		public bool IsHot { get; set; }
		public bool IsNeedReboot { get; set; }
		public bool IsNeedDanmuServer { get; set; }
		/// <summary>
		/// Expire as a double and ExpireTime as a DateTime sit side by side; nothing in these types
		/// keeps the two in step.
		/// </summary>
		public double Expire { get; set; }
		public DateTime ExpireTime { get; set; }
		public DateTime CreateTime { get; set; }
		public List<FunctionResult> Functionals { get; set; }
	}

	public class PluginDetailResult
	{
		public string Id { get; set; }
		public string Name { get; set; }
		public int Count { get; set; }
		public string OriginName { get; set; }
		public string Icon { get; set; }
		public string BriefDescription { get; set; }
		public string Description { get; set; }
		public string Version { get; set; }
		public long Size { get; set; }
		public string ResourceUrl { get; set; }
		public string PluginType { get; set; }
		public List<string> Category { get; set; }
		public string ObsMinVersion { get; set; }
		public string ObsMaxVersion { get; set; }
		public List<string> PreviewImages { get; set; }
		public string GuideUrl { get; set; }
		public string Official { get; set; }
		public string Author { get; set; }
		public bool IsOnline { get; set; }
		public bool IsCharge { get; set; }
		public bool IsPay { get; set; }
		public bool IsHot { get; set; }
		public bool IsNeedReboot { get; set; }
		public bool IsNeedDanmuServer { get; set; }
		public double Expire { get; set; }
		public DateTime ExpireTime { get; set; }
	}

	public class GoodsResult
	{
		public string Id { get; set; }
		public string Name { get; set; }
		public string Description { get; set; }
		public int Days { get; set; }
		public double WalletValue { get; set; }
		/// <summary>
		/// OriginalPrice is a string, while WalletValue, DiscountAmount, PerPrice and UnitPrice are
		/// doubles.
		/// </summary>
		public string OriginalPrice { get; set; }
		public double DiscountRate { get; set; }
		public double DiscountAmount { get; set; }
		public double PerPrice { get; set; }
		public double UnitPrice { get; set; }
		public List<string> Category { get; set; }
		/// <summary>
		/// Here Functionals is a list of plain strings, not the FunctionResult objects used by
		/// ChargeResult and PluginBriefResult.
		/// </summary>
		public List<string> Functionals { get; set; }
		public bool IsNew { get; set; }
		public bool IsOnline { get; set; }
	}

	public class ChargeResult
	{
		public string PluginId { get; set; }
		public string PluginName { get; set; }
		public string PluginType { get; set; }

		public List<FunctionResult> Functionals { get; set; }
		public List<GoodsResult> Goods { get; set; }
	}

	public class OrderStatusResult
	{
		public string No { get; set; }
		public string UserId { get; set; }
		/// <summary>
		/// Status is a bare int; its values are not defined in these types.
		/// </summary>
		public int Status { get; set; }
	}

	public class TrialResult
	{
		public string PluginId { get; set; }
		public string UserId { get; set; }
		public string PluginType { get; set; }
		public bool IsFree { get; set; }
		public bool IsTrial { get; set; }
		public double Expire { get; set; }
		public DateTime ExpireTime { get; set; }
	}
}
