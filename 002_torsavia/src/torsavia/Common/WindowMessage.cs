/*
 * Immutable message types, each carrying at most one value set in its constructor;
 * UserLogoutSuccess and UserUpdateSuccess carry nothing. ShowPluginDetail and ShowPluginDetail2
 * have the same shape, so receivers can tell them apart only by type.
 */
namespace torsavia.Common
{
	public class ShowPluginDetail
	{
		public ShowPluginDetail(string pluginId)
		{
			PluginId = pluginId;
		}

		public string PluginId { get; }
	}

	public class ShowPluginDetail2
	{
		public ShowPluginDetail2(string pluginId)
		{
			PluginId = pluginId;
		}

		public string PluginId { get; }
	}

	public class UserLoginSuccess
	{
		public UserLoginSuccess(string accessToken)
		{
			AccssToken = accessToken;
		}

		public string AccssToken { get; private set; }
	}

	public class UserLogoutSuccess
	{
		public UserLogoutSuccess() { }
	}

	public class UserUpdateSuccess
	{
		public UserUpdateSuccess() { }
	}

	public class WebSocketResponse
	{
		public WebSocketResponse(object data)
		{
			Data = data;
		}

		public object Data { get; private set; }
	}
}
