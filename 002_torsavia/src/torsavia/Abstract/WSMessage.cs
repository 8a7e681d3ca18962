/*
 * Pairs a command string with an untyped Data payload, implementing IWSMessage.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
namespace torsavia.Abstract
{
	public class WSMessage : IWSMessage
	{
		public string Command { get; set; }

		public object Data { get; set; }
	}

}
