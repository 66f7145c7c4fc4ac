// Stand-in for the Notification Server host: its common helpers, code profiler and event log.
using System;

namespace Brareza.Common
{
	public static class Escaping
	{
		public static string EscapeListForSql(string[] items)
		{
			return string.Join(", ", Array.ConvertAll(items, item => "'" + item.Replace("'", "''") + "'"));
		}
	}

	public static class MsiHelper
	{
		// The product's folder is the running program's.
		public static string GetProductInstallationDirectory(Guid productCode)
		{
			return AppContext.BaseDirectory;
		}
	}
}

namespace Brareza.Profiling.CodeProfiling
{
	// Profiling is off here: StartProfiling gives no profiler, so there is nothing to attach to or stop.
	public class CodeProfiler : IDisposable
	{
		public static CodeProfiler StartProfiling(string className, string methodName)
		{
			return null;
		}

		public static void AttachFunctionParameter(CodeProfiler profiler, string name, object value)
		{
		}

		public void Dispose()
		{
		}
	}
}

namespace Brareza.NS.Logging
{
	public static class EventLog
	{
		public static void ReportVerbose(string message, string source = null)
		{
			Report("Verbose", message, source);
		}

		public static void ReportWarning(string message, string source = null)
		{
			Report("Warning", message, source);
		}

		public static void ReportError(string message, string source = null)
		{
			Report("Error", message, source);
		}

		private static void Report(string level, string message, string source)
		{
			Console.WriteLine(level + ": " + (source == null ? "" : source + ": ") + message);
		}
	}
}
