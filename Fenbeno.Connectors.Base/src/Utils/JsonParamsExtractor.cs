#region

using System.Collections.Generic;
using System.Globalization;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

#endregion

namespace Fenbeno.Connectors.Base.Utils
{
	/// <summary>
	/// Reads the "ParametersJson" connection parameter: a JSON object of named values.
	/// </summary>
	public static class JsonParamsExtractor
	{
		public static IDictionary<string, object> Deserialize(string json)
		{
			return JsonConvert.DeserializeObject<Dictionary<string, object>>(json,
				new JsonSerializerSettings { DateParseHandling = DateParseHandling.None });
		}

		/// <summary>
		/// The value under key as T (JSON arrays and objects converted), or default(T) when the key
		/// or the dictionary is missing.
		/// </summary>
		public static T TryGet<T>(this IDictionary<string, object> parameters, string key)
		{
			if (parameters == null || !parameters.TryGetValue(key, out var value) || value == null)
			{
				return default(T);
			}
			if (value is T typed)
			{
				return typed;
			}
			if (value is JToken token)
			{
				return token.ToObject<T>();
			}
			return (T)System.Convert.ChangeType(value, typeof(T), CultureInfo.InvariantCulture);
		}
	}
}
