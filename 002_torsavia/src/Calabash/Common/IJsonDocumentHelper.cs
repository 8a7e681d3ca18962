/*
 * Helpers over System.Text.Json elements that report success as a bool and return the value
 * through an out parameter.
 */
using System.Text.Json;

namespace Calabash.Common
{
    public interface IJsonDocumentHelper
    {
        bool Deserialize<T>(string json_str, out T result);
        bool Deserialize<T>(JsonElement element, out T result);

        bool TryGet<T>(JsonElement element, string properyName, out T value);

        /// <summary>
        /// This generic overload takes three arguments, so it sits beside object.Equals rather than
        /// overriding it.
        /// </summary>
        bool Equals<T>(JsonElement element, string properyName, T value);
    }
}
