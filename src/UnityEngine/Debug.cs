using System;

namespace UnityEngine
{
	/// <summary>The engine's log, written to the console (the engine shim's own).</summary>
	public static class Debug
	{
		public static void Log(object message) => Console.WriteLine(message);
		public static void LogWarning(object message) => Console.WriteLine("Warning: " + message);
		public static void LogError(object message) => Console.Error.WriteLine("Error: " + message);
	}
}
