/*
 * Each test gets a fresh temporary folder holding a registry and a home, and points the start
 * command at them through MONO_REGISTRY_PATH and HOME. Tests run the command through
 * Launcher.RunAsRoot, then read the registry folders and values.xml files it leaves on disk
 * through Value. The install test starts an Xvfb display so the launcher's question box can
 * appear, and presses Yes with xdotool. Dispose deletes the whole folder, which xUnit calls after
 * each test.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Xml.Linq;
using Xunit;

namespace PBM.Tests
{
	/// <summary>The install actions, run as root as the elevated copy does, each on a registry and home of its own.</summary>
	public class ActionTests : IDisposable
	{
		readonly string dir, registry, home;
		/// <summary>
		/// Given to every RunAsRoot call here, where it is layered over an environment that sets
		/// HOME and clears JAVA_HOME and JAVAFX_HOME; the HOME entry here replaces that default.
		/// </summary>
		readonly Dictionary<string, string> env;

		public ActionTests()
		{
			// The prefix plus a unique suffix keeps tests that run side by side from sharing a
			// registry or home.
			dir = Directory.CreateTempSubdirectory("pbm-actions-").FullName;
			registry = Path.Combine(dir, "registry");
			home = Path.Combine(dir, "home");
			env = new Dictionary<string, string> { ["MONO_REGISTRY_PATH"] = registry, ["HOME"] = home };
		}

		/// <summary>
		/// Recursive, so registry and home go too, whatever the command created inside them.
		/// </summary>
		public void Dispose() => Directory.Delete(dir, true);

		/// <summary>A value as Mono's registry keeps it: a folder for each key, lower case, with a values.xml.</summary>
		static string Value(string keyFolder, string name)
		{
			string file = Path.Combine(keyFolder, "values.xml");
			// A key folder without values.xml reads as holding no values, so the uninstall test
			// can check for a missing value with Assert.Null.
			if (!File.Exists(file))
				return null;
			// Takes the first value element whose name attribute equals name, or null when none
			// does.
			return XDocument.Load(file).Root.Elements("value").Where(v => (string)v.Attribute("name") == name).Select(v => v.Value).FirstOrDefault();
		}

		/// <summary>
		/// The checkout's build/javafx/lib is passed as -FX and returned so callers can find that
		/// exact path quoted inside the registered commands; the output becomes the failure message
		/// if the exit code is not zero.
		/// </summary>
		string Reinstall()
		{
			string fx = Path.Combine(Launcher.Checkout, "build", "javafx", "lib");
			var (code, output) = Launcher.RunAsRoot(env, "--reinstall", "-FX", fx);
			Assert.True(code == 0, output);
			return fx;
		}

		[Fact]
		public void ReinstallRegistersTheMailClientWithTheJavaFXOption()
		{
			string fx = Reinstall();

			string client = Path.Combine(registry, "LocalMachine", "software", "clients", "mail", "polarbar mailer");
			string progId = Path.Combine(registry, "ClassesRoot", "polarbar.mailer");
			Assert.Equal("Polarbar Mailer URL", Value(progId, ""));
			// The -FX path given at reinstall must reappear before -mailto in all three open
			// commands: the ProgID's, the mail client's, and its mailto protocol's.
			foreach (string command in new[] { Path.Combine(progId, "shell", "open", "command"), Path.Combine(client, "shell", "open", "command"), Path.Combine(client, "protocols", "mailto", "shell", "open", "command") })
				Assert.EndsWith(" -FX \"" + fx + "\" -mailto \"%1\"", Value(command, ""));
			// The stored reinstall and show-icons commands also carry -FX, so rerunning them keeps
			// the same JavaFX location.
			Assert.EndsWith(" --reinstall -FX \"" + fx + "\"", Value(Path.Combine(client, "installinfo"), "ReinstallCommand"));
			Assert.EndsWith(" --showicons -FX \"" + fx + "\"", Value(Path.Combine(client, "installinfo"), "ShowIconsCommand"));
			Assert.Equal("Polarbar.Mailer", Value(Path.Combine(client, "capabilities", "urlassociations"), "mailto"));
			Assert.Equal(@"SOFTWARE\Clients\Mail\Polarbar Mailer\Capabilities", Value(Path.Combine(registry, "LocalMachine", "software", "registeredapplications"), "Polarbar Mailer"));
		}

		[Fact]
		public void InstallAsksAndYesOpensDefaultPrograms()
		{
			// -displayfd 1: Xvfb takes a display number that nothing uses and prints it once it listens.
			using (Process xvfb = Process.Start(new ProcessStartInfo("Xvfb", "-displayfd 1 -nolisten tcp") { RedirectStandardOutput = true }))
			{
				try
				{
					// ReadLine blocks until Xvfb prints its display number, which means it is
					// already accepting connections.
					string display = ":" + xvfb.StandardOutput.ReadLine();
					var onDisplay = new Dictionary<string, string> { ["DISPLAY"] = display };
					// Run on another task because --install waits on the question box; this thread
					// has to press the key while it waits.
					var install = Task.Run(() => Launcher.RunAsRoot(new Dictionary<string, string>(env) { ["DISPLAY"] = display }, "--install"));
					// Return is the Yes button; pressed while the box is up, within a bounded wait.
					for (int i = 0; i < 120 && !install.Wait(500); i++)
						if (Launcher.Run("xdotool", onDisplay, "search", "--name", "Polarbar Mailer launcher").code == 0)
							Launcher.Run("xdotool", onDisplay, "key", "Return");

					// Checked before Result, so a hung install fails here instead of blocking the
					// test run.
					Assert.True(install.IsCompleted, "--install did not end");
					var (code, output) = install.Result;
					Assert.True(code == 0, output);
					Assert.True(Directory.Exists(Path.Combine(registry, "ClassesRoot", "polarbar.mailer")), output);
					// Answering Yes makes the command print this Default Programs command line.
					Assert.Contains("control.exe /name Microsoft.DefaultPrograms /page pageDefaultProgram", output);
				}
				finally
				{
					// In finally so the display server does not outlive a failing test.
					xvfb.Kill();
				}
			}
		}

		[Fact]
		public void UninstallRemovesTheCurrentAndOlderRegistrations()
		{
			Reinstall();
			// Empty folders under older client and ProgID names; uninstall must remove these as
			// well as the current ones.
			string olderClient = Path.Combine(registry, "LocalMachine", "software", "clients", "mail", "polarbar");
			string olderProgId = Path.Combine(registry, "ClassesRoot", "polarbar.mailto");
			Directory.CreateDirectory(olderClient);
			Directory.CreateDirectory(olderProgId);

			var (code, output) = Launcher.RunAsRoot(env, "--uninstall");

			Assert.True(code == 0, output);
			Assert.False(Directory.Exists(Path.Combine(registry, "LocalMachine", "software", "clients", "mail", "polarbar mailer")));
			Assert.False(Directory.Exists(Path.Combine(registry, "ClassesRoot", "polarbar.mailer")));
			Assert.Null(Value(Path.Combine(registry, "LocalMachine", "software", "registeredapplications"), "Polarbar Mailer"));
			Assert.False(Directory.Exists(olderClient));
			Assert.False(Directory.Exists(olderProgId));
		}

		[Fact]
		public void HideIconsRemovesTheDesktopShortcut()
		{
			string shortcut = Path.Combine(home, "Desktop", "Polarbar Mailer.lnk");
			Directory.CreateDirectory(Path.GetDirectoryName(shortcut));
			// An empty file is enough, since only the file's existence is checked afterwards.
			File.WriteAllText(shortcut, "");

			var (code, output) = Launcher.RunAsRoot(env, "--HideIcons");

			Assert.True(code == 0, output);
			Assert.False(File.Exists(shortcut));
		}
	}
}
