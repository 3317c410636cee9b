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
					if (pair.Value == null)
						info.Environment.Remove(pair.Key);
					else
						info.Environment[pair.Key] = pair.Value;
			using (Process process = Process.Start(info))
			{
				var error = process.StandardError.ReadToEndAsync();
				string output = process.StandardOutput.ReadToEnd();
				process.WaitForExit();
				return (process.ExitCode, output + error.Result);
			}
		}

		/// <summary>The given environment over one where the start command picks the stand-in Java and JavaFX.</summary>
		static Dictionary<string, string> Environment(IDictionary<string, string> env, string home)
		{
			var all = new Dictionary<string, string> { ["HOME"] = home, ["JAVA_HOME"] = null, ["JAVAFX_HOME"] = null };
			if (env != null)
				foreach (var pair in env)
					all[pair.Key] = pair.Value;
			return all;
		}

		public static (int code, string output) RunAsRoot(IDictionary<string, string> env, params string[] args) =>
			Run(Path.Combine(Checkout, "stubs", "pbm"), Environment(env, System.Environment.GetEnvironmentVariable("HOME")), args);

		/// <summary>
		/// A copy of build/ and stubs/ in a folder that an ordinary user can read, since that user
		/// may not be able to read the checkout.
		/// </summary>
		public static readonly Lazy<string> Copy = new Lazy<string>(() =>
		{
			string dir = Directory.CreateTempSubdirectory("pbm-tests-").FullName;
			AppDomain.CurrentDomain.ProcessExit += (sender, e) => Directory.Delete(dir, true);
			Run("cp", null, "-r", Path.Combine(Checkout, "build"), Path.Combine(Checkout, "stubs"), dir);
			Directory.CreateDirectory(Path.Combine(dir, "home"));
			Run("chmod", null, "-R", "a+rX", dir);
			Run("chmod", null, "a+w", Path.Combine(dir, "home"));
			return dir;
		});

		/// <summary>Starts the copy's start command as user and group 65534, as an ordinary user does.</summary>
		public static (int code, string output) RunAsUser(IDictionary<string, string> env, params string[] args)
		{
			var all = Environment(env, Path.Combine(Copy.Value, "home"));
			var command = new List<string> { "--reuid=65534", "--regid=65534", "--clear-groups", Path.Combine(Copy.Value, "stubs", "pbm") };
			command.AddRange(args);
			return Run("setpriv", all, command.ToArray());
		}

		/// <summary>Makes a Java home in the copy whose bin/java.exe is the given shell script.</summary>
		public static string JavaHome(string name, string script)
		{
			string bin = Path.Combine(Copy.Value, name, "bin");
			Directory.CreateDirectory(bin);
			File.WriteAllText(Path.Combine(bin, "java.exe"), "#!/bin/sh\n" + script + "\n");
			Run("chmod", null, "-R", "a+rx", Path.Combine(Copy.Value, name));
			return Path.Combine(Copy.Value, name);
		}
	}
}
