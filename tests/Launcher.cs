using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;

namespace PBM.Tests
{
	/// <summary>Runs the README's start command, stubs/pbm, as a process and collects its output.</summary>
	public static class Launcher
	{
		public static readonly string Checkout = FindCheckout();

		static string FindCheckout()
		{
			string dir = AppContext.BaseDirectory;
			while (!File.Exists(Path.Combine(dir, "PBM.csproj")))
				dir = Path.GetDirectoryName(dir);
			return dir;
		}

		public static (int code, string output) Run(string startCommand, IDictionary<string, string> env, params string[] args)
		{
			var info = new ProcessStartInfo(startCommand) { RedirectStandardOutput = true, RedirectStandardError = true };
			foreach (string arg in args)
				info.ArgumentList.Add(arg);
			if (env != null)
				foreach (var pair in env)
					info.Environment[pair.Key] = pair.Value;
			using (Process process = Process.Start(info))
			{
				var error = process.StandardError.ReadToEndAsync();
				string output = process.StandardOutput.ReadToEnd();
				process.WaitForExit();
				return (process.ExitCode, output + error.Result);
			}
		}

		public static (int code, string output) RunAsRoot(params string[] args) =>
			Run(Path.Combine(Checkout, "stubs", "pbm"), null, args);
	}
}
