using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Base
{
	public partial class EasyHttp : IDisposable
	{
		public enum BackingApi
		{
			HttpClient = 0,
			HttpWebRequest = 1,
		}

		public static bool DebugLoggingEnabled { get; set; }
		private const int _NestedRequestLimit = 5;
		public static string DefaultUserAgent = "Zalsabex";

		static object _lock = new object();
		static EasyHttp __instance = Create();
		public static EasyHttp.IDnsProvider DnsProvider { get; set; }

		public static bool DisableAutoRedirect { get; set; }
		public static BackingApi DefaultBackingApi = BackingApi.HttpClient;

		public static void SetDefaultBackingApi(BackingApi new_type)
		{
			lock (_lock)
			{
				if (DefaultBackingApi == new_type)
					return;

				Log.WriteDebug("[easyhttp] default backing API {0} -> {1}. This may cancel all in progress http requests", DefaultBackingApi, new_type);
				DefaultBackingApi = new_type;

				var new_instance = Create();
				var old_instance = __instance;
				__instance = new_instance;
				old_instance.Dispose();
			}
		}

		public static EasyHttp Create()
		{
			if (DefaultBackingApi == BackingApi.HttpClient)
			{
				return new HttpClientEasyHttp();
			}
			else if (DefaultBackingApi == BackingApi.HttpWebRequest)
			{
				return new HttpWebRequestEasyHttp();
			}
			throw new NotImplementedException($"{DefaultBackingApi} is not supported");
		}

		public static Task<IHttpResult> QueryAsync(HttpMethod method, Params p, CancellationToken canceltoken = default(CancellationToken), IAuthProvider auth = null)
		{
			return System.Threading.Tasks.Task.Run(() => __instance.QueryAsyncInternal(method, p, canceltoken, auth, 0));
		}


		static long _request_id = 0;

		protected virtual Task<IHttpResult> QueryAsyncInternal(HttpMethod method, Params p, CancellationToken canceltoken = default(CancellationToken), IAuthProvider auth = null, int nestedrequestcount = 0)
		{
			throw new NotImplementedException();
		}




		static string GetReadableByteSize(long? byteSize)
		{
			if (byteSize == null || byteSize <= 0)
				return $"0 B";

			string[] suffixes = { "B", "KB", "MB", "GB", "TB" };
			long? size = byteSize;
			int order = 0;
			while (size >= 1024)
			{
				size /= 1024;
				order++;
			}
			if (order >= suffixes.Length)
			{
				return $"invalid byte size {byteSize}";
			}

			return $"{size} {suffixes[order]}";
		}

		public static async Task<IHttpResult> GetAsync(Params p, CancellationToken token = default(CancellationToken), IAuthProvider auth = null)
		{
			return await QueryAsync(HttpMethod.Get, p, token, auth);
		}

		public static async Task<IHttpResult> PostAsync(Params p, CancellationToken token = default(CancellationToken), IAuthProvider auth = null)
		{
			return await QueryAsync(HttpMethod.Post, p, token, auth);
		}

		public static Content ContentFromBytes(byte[] buf, int offset = 0, int count = -1, string contenttype = null)
		{
			if (count == -1)
				count = buf.Length;
			return new BytesContent(buf, offset, count, contenttype);
		}
		public static Content ContentFromString(string str, string contenttype = null)
		{
			return ContentFromBytes(Encoding.UTF8.GetBytes(str), contenttype: contenttype);
		}
		public static Content ContentFromStream(Stream s, string contenttype = null)
		{
			return new StreamContent(s, contenttype: contenttype);
		}
		public static Content ContentFromPostForm(IEnumerable<KeyValuePair<string, string>> vals)
		{
			var sb = new StringBuilder();
			foreach (var val in vals)
			{
				if (sb.Length > 0)
					sb.Append('&');
				sb.AppendFormat("{0}={1}", Uri.EscapeDataString(val.Key), Uri.EscapeDataString(val.Value));
			}
			return EasyHttp.ContentFromString(sb.ToString(), "application/x-www-form-urlencoded");
		}
		public static Content ContentFromPostForm(params string[] p)
		{
			if (p.Length % 2 != 0)
				throw new Exception("passed odd number of args");
			var list = new List<KeyValuePair<string, string>>();
			for (int i = 0; i < p.Length; i += 2)
			{
				if (p[i] != null && p[i + 1] != null)
					list.Add(new KeyValuePair<string, string>(p[i], p[i + 1]));
			}
			return ContentFromPostForm(list);
		}
		public static Content ContentFromJSON(JDictionary j)
		{
			return EasyHttp.ContentFromString(j.ToOneLine(), "application/json");
		}
		public virtual void Dispose()
		{

		}
	}
}
