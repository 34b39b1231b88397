namespace BrilaLix.renviNo.Common
{
	using System;
	using System.Globalization;

	/// <summary>
	/// Writes one timestamped line per message to the console.
	/// </summary>
	public static class Logger
	{
		public static void Info(string format, params object[] args)
		{
			Write("INFO", format, args);
		}

		public static void Error(string format, params object[] args)
		{
			Write("ERROR", format, args);
		}

		static void Write(string level, string format, object[] args)
		{
			// Messages without args are written as they are, since paths may hold braces.
			string message = args.Length == 0 ? format : string.Format(CultureInfo.InvariantCulture, format, args);
			Console.WriteLine("{0} {1} {2}", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture), level, message);
		}
	}
}
