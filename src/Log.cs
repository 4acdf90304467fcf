namespace Rendario.Logging
{
	using System;
	using System.Diagnostics;

	/// <summary>
	/// Writes the library's log messages, one line each, through System.Diagnostics.Trace.
	/// </summary>
	public static class Log
	{
		public static void Write(string message, LogSeverity severity, string category, string source)
		{
			Trace.WriteLine(string.Format("{0} {1}: {2}", severity, source, message), category);
		}

		public static void WriteException(string message, string category, string source, Exception exception)
		{
			Trace.WriteLine(string.Format("{0}: {1} {2}: {3}", source, message, exception.GetType().FullName, exception.Message), category);
		}
	}
}
