/*
 * Parses text WebSocket frames from plugin clients as JSON objects and pulls out what the bridge
 * needs. TryConvertToPackage reads the cmd field. TryConvertToRegistRequest builds on it,
 * accepting only the regist command, picking a converter by role and letting that converter build
 * the typed request. TryGetTargetFilters reads the optional id lists that narrow routing to
 * sources. Field names are matched ignoring case, and each method that takes a buffer ignores
 * binary frames.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Calabash.Common;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace torsavia.Service.Implement.WebSocket.PluginBridge
{
    internal static class PluginMessageHelper
    {
        static readonly string regist_command = "regist";
        private delegate bool convert_to_regist_message(string role, MessageType msgType, JObject data, out Bridge.IBridgeRegistRequest result);

        /// <summary>
        /// Keys are lowercase because the role read from the package is trimmed and lowercased
        /// before lookup. A role with no entry makes registration fail.
        /// </summary>
        static readonly IReadOnlyDictionary<string, convert_to_regist_message> converters = new Dictionary<string, convert_to_regist_message> 
        {
            { "plugin_source", ConvertPluginSourceRegistRequest },
            { "plugin_console", ConvertPluginConsoleRegistRequest },
        };

        /// <summary>
        /// A console request needs only a non-empty plugin_id, kept exactly as sent. The source
        /// converter below trims and lowercases its ids.
        /// </summary>
        private static bool ConvertPluginConsoleRegistRequest (string role, MessageType msgType, JObject data, out Bridge.IBridgeRegistRequest result)
        {
            result = null;
            if (!data.TryGetValue("plugin_id", StringComparison.OrdinalIgnoreCase, out JToken value))
                return false;

            string pluginId = value.Value<string>();
            if (string.IsNullOrEmpty(pluginId)) return false;

            result = new PluginConsoleRegistMessage(pluginId, role, msgType);
            return true;
        }

        private static bool ConvertPluginSourceRegistRequest (string role, MessageType msgType, JObject data, out Bridge.IBridgeRegistRequest result)
        {
            result = null;

            if (!data.TryGetValue("plugin_id", StringComparison.OrdinalIgnoreCase, out JToken value))
                return false;
            
            // Normalised, so " Cam-1 " registers as "cam-1". An id made only of spaces becomes
            // empty and is refused.
            string pluginId = value.Value<string>().Trim().ToLower();
            if (string.IsNullOrEmpty(pluginId)) return false;

            if (!data.TryGetValue("source_id", StringComparison.OrdinalIgnoreCase, out value))
                return false;

            string sourceId = value.Value<string>().Trim().ToLower();
            if (string.IsNullOrEmpty(sourceId)) return false;

            result = new PluginSourceRegistMessage(pluginId, role, sourceId, msgType);
            return true;
        }

        /// <summary>
        /// Both sets start empty and stay empty for binary frames, which means no narrowing.
        /// Reading stops at the first field that is present but not an array, so a non-array
        /// target_source_ids also leaves client_ids empty.
        /// </summary>
        internal static void TryGetTargetFilters(byte[] buffer, MessageType msgType, out HashSet<string> source_ids, out HashSet<string> client_ids)
        {
            source_ids = new HashSet<string>();
            client_ids = new HashSet<string>();

            if (msgType != MessageType.Text) return;

            string package_text = Encoding.UTF8.GetString(buffer);
            var package = JsonConvert.DeserializeObject<JObject>(package_text);
            
            if (package.TryGetValue("target_source_ids", StringComparison.OrdinalIgnoreCase, out JToken value)) 
            {
                if (value.Type != JTokenType.Array) return;
                // Ids are stored as given and later matched with the default case-sensitive
                // comparison. Registered source ids are lowercased, so "Cam-1" here would not
                // match source "cam-1".
                var list = value.Value<JArray>().OfType<JToken>().Select(p => p.Value<string>()).ToList();
                if (list.Any())
                    foreach (var p in list) source_ids.Add(p);
            }

            if (package.TryGetValue("target_client_ids", StringComparison.OrdinalIgnoreCase, out value)) 
            {
                if (value.Type != JTokenType.Array) return;
                var list = value.Value<JArray>().OfType<JToken>().Select(p => p.Value<string>()).ToList();
                if (list.Any())
                    foreach (var p in list) client_ids.Add(p);
            }
        }

        /// <summary>
        /// Returns false for binary frames and for packages without cmd. On success, package is the
        /// whole parsed object, so callers can read other fields from it.
        /// </summary>
        internal static bool TryConvertToPackage (byte[] buffer, MessageType msgType, out string cmd, out JObject package)
        {
            cmd = string.Empty;
            package = null;
            if (msgType != MessageType.Text) return false;

            string package_text = Encoding.UTF8.GetString(buffer);
            var _package = JsonConvert.DeserializeObject<JObject>(package_text);

            if (!_package.TryGetValue("cmd", StringComparison.OrdinalIgnoreCase, out JToken value))
                return false;

            cmd = value.Value<string>();
            package = _package;

            return true;
        }

        internal static bool TryConvertToRegistRequest (byte[] buffer, MessageType msgType, out Bridge.IBridgeRegistRequest request)
        {
            request = null;

            // Only a cmd of exactly "regist" is accepted. This comparison is case-sensitive,
            // unlike the field-name lookups.
            if (!TryConvertToPackage(buffer, msgType, out string cmd, out JObject package) || cmd != regist_command)
                return false;

            if (!package.TryGetValue("role", StringComparison.OrdinalIgnoreCase, out JToken value))
                return false;

            string role = value.Value<string>().Trim().ToLower();
            if (!converters.TryGetValue(role, out convert_to_regist_message converter))
                return false;

            // The converter's own result decides success, and request stays null when it fails.
            return converter.Invoke(role, msgType, package, out request);
        }
    }
}
