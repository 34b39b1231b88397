namespace BrilaLix.renviNo.Common.HTTP
{
	using System.Collections.Generic;
	using System.IO;
	using System.Net;

	/// <summary>
	/// Plain HTTP requests to the product's cloud host.
	/// </summary>
	public static class Client
	{
		/// <summary>
		/// Sends a GET request and returns the response body; a failed request throws.
		/// </summary>
		public static string Get(string url, Dictionary<string, string> headers, bool doCompress, int readWriteTimeOut, string userAgent)
		{
			HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
			request.Method = "GET";
			request.Timeout = readWriteTimeOut;
			request.ReadWriteTimeout = readWriteTimeOut;
			request.UserAgent = userAgent;
			if (doCompress)
			{
				request.AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate;
			}
			if (headers != null)
			{
				foreach (KeyValuePair<string, string> header in headers)
				{
					request.Headers[header.Key] = header.Value;
				}
			}
			using (WebResponse response = request.GetResponse())
			using (StreamReader reader = new StreamReader(response.GetResponseStream()))
			{
				return reader.ReadToEnd();
			}
		}
	}
}
