/*
 * Holds the shapes of the JSON bodies the services return: ResponseResult<T> is the envelope, with
 * a success flag, an error list and a payload of type T, and the other classes are payload types
 * for users, plugin functions, categories, notices and orders. All are plain property bags with
 * public setters, so a deserializer can fill them by property name; none of them checks or
 * converts its values.
 */
using System;
using System.Collections.Generic;

namespace torsavia.Abstract
{
	/// <summary>
	/// Envelope of the services' JSON replies: {success, errors, data}.
	/// </summary>
	public class ResponseResult<T>
	{
		/// <summary>
		/// Nothing here ties Success to Errors or Data; a reply may carry any combination, so each
		/// is read on its own.
		/// </summary>
		public bool Success { get; set; }
		public List<Error> Errors { get; set; }
		public T Data { get; set; }
	}

	public class UserResult
	{
		public string Id { get; set; }
		public string NickName { get; set; }
		public string FaceUrl { get; set; }
		public string Phone { get; set; }
	}

	public class FunctionResult
	{
		public string FunctionalId { get; set; }
		public string PluginId { get; set; }
		public string Name { get; set; }
		public string Description { get; set; }
		public string Icon { get; set; }
		public int SortNumber { get; set; }
		public double ExpireValue { get; set; }
		public DateTime Expire { get; set; }
	}

	public class CategoryResult
	{
		public string Id { get; set; }
		public string Name { get; set; }
		public string Icon { get; set; }
		public string HoverIcon { get; set; }
		public bool IsOnline { get; set; }
	}

	public class NoticeResult
	{
		public int Id { get; set; }
		public int Type { get; set; }
		public string Name { get; set; }
		public string Description { get; set; }
		public string Url { get; set; }
		public int Action { get; set; }
		public string Opition { get; set; }
		public string Update { get; set; }
		public bool IsOnline { get; set; }
	}

	public class OrderResult
	{
		public string Id { get; set; }
		public string No { get; set; }
		public string Name { get; set; }
		public double TotalAmount { get; set; }
		public DateTime CreateTime { get; set; }
	}
}
