using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Base;

namespace Eldelin
{
	/// <summary>
	/// Feature bits from the bits service at -bitsurl=URL: a JSON object of key -> value,
	/// of which the keys under a requested prefix are kept.
	/// </summary>
	public static class Bits
	{
		private static readonly List<string> _prefixes = new List<string>();
		private static JDictionary _bits = new JDictionary();

		public static void AddRequestPrefix(string prefix)
		{
			lock (_prefixes) {
				if (!_prefixes.Contains(prefix)) _prefixes.Add(prefix);
			}
		}

		/// <summary>Fetches the bits; with no -bitsurl it completes at once with no bits.</summary>
		public static async Task Update()
		{
			string url = EldelinCommandLine.Get("bitsurl");
			if (String.IsNullOrEmpty(url)) return;

			string[] prefixes;
			lock (_prefixes) { prefixes = _prefixes.ToArray(); }
			var p = new EasyHttp.Params {
				Url = url,
				UrlQueryString = new Dictionary<string, string> { { "prefixes", String.Join(",", prefixes) } },
			};
			using (IHttpResult result = await EasyHttp.GetAsync(p)) {
				if (result.StatusCode != 200) {
					Debug.WriteWarning("[bits] {0} returned {1}", url, result.StatusCode);
					return;
				}
				var bits = new JDictionary();
				foreach (var kv in await result.GetJDictionaryAsync()) {
					if (prefixes.Any(prefix => ((string)kv.Key).StartsWith(prefix, StringComparison.Ordinal))) bits[kv.Key] = kv.Value;
				}
				_bits = bits;
				Debug.WriteInfo("[bits] got {0} bits from {1}", bits.Count, url);
			}
		}

		public static Bit Get(string key)
		{
			object value;
			_bits.TryGetValue(key, out value);
			return new Bit(value);
		}
	}

	public struct Bit
	{
		private readonly object _value;

		public Bit(object value)
		{
			_value = value;
		}

		public bool TryGetJDictionary(out JDictionary dict)
		{
			dict = _value as JDictionary;
			return dict != null;
		}
	}
}
