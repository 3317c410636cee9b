/*
 * Launches the Polarbar Java mail program on Windows, or installs and removes its registry entries
 * and shortcuts. MainWithStaticState parses options into action flags and pass-through arguments,
 * then finds java.exe, the jar and JavaFX, and returns a nonzero code when one is missing. A
 * requested action without admin rights makes it restart itself elevated. A plain run while
 * elevated is refused. Otherwise the actions go through hide_icons, unSetupRegistry, setupRegistry
 * and show_icons, or the jar is started and watched for a few seconds. The static fields are
 * filled during argument handling and JavaFX resolution and read later by setupRegistry and
 * show_icons, so those helpers must run after both.
 */
using System;
using System.Diagnostics;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text.RegularExpressions;
using Microsoft.CSharp.RuntimeBinder;
using Microsoft.Win32;

namespace PBM {
	partial class PBM {
		// state shared by MainWithStaticState and the registry and icon helpers
		private static bool nonGUI;
		/// <summary>
		/// Starts true and is cleared only by "-FX *" or by detecting Java 8. While true, java gets
		/// a --module-path pointing at FX_dir and the registered commands carry a -FX suffix.
		/// </summary>
		private static bool needFX;
		/// <summary>
		/// Set only when the search finds JavaFX under the Java installation itself. Registered
		/// commands and shortcuts then get "-FX ?" instead of a fixed path, so each launch searches
		/// again.
		/// </summary>
		private static bool FX_in_Java;
		/// <summary>
		/// Directory holding checkFXJar. It comes from an explicit -FX path, from JAVAFX_HOME plus
		/// "lib", or from the search.
		/// </summary>
		private static string FX_dir;
		/// <summary>
		/// Raw -FX value: "*" means no JavaFX is needed, "?" means search, any other text is a
		/// directory, and "" means no -FX was given.
		/// </summary>
		private static string fx;
		/// <summary>
		/// The p_* command strings are built from the quoted exe path at startup, and setupRegistry
		/// appends the -FX suffix to them before writing them to the registry.
		/// </summary>
		private static string p_showcmd;
		private static string p_mailtocmd;
		private static string p_reinstallcmd;
		private static string p_icon;
		private static string p_hidecmd;
		private static string p_exe;
		private static string p_workdir;

		private static int MainWithStaticState(string[] arguments) {
			// Full path of this launcher. It is used for the registered commands and the shortcut
			// target, and to restart elevated.
			p_exe = Process.GetCurrentProcess().MainModule.FileName;
			p_workdir = Path.GetDirectoryName(p_exe);
			string q_exe = "\"" + p_exe + "\"";
			// Icon location in Windows "path,index" form, taking the icon at index 1 of this exe.
			p_icon = q_exe + ",1";
			p_hidecmd = q_exe + " --hideicons";
			p_showcmd = q_exe + " --showicons";
			// Only the quoted exe for now; setupRegistry adds the -FX suffix and -mailto "%1".
			p_mailtocmd = q_exe;
			p_reinstallcmd = q_exe + " --reinstall";

			String JarPath = "";
			String jpath = "", pbmargs = "", javaloc = "";

			bool showicons = false, hideicons = false, reinstall = false, install = false, uninstall = false; // actions

			// Assume JavaFX is needed until "-FX *" or Java 8 detection says otherwise.
			needFX = true;
			bool expectFX, expectJar;
			bool filter = false;
			bool searchFX = false;
			FX_in_Java = false;
			bool waitKey = false;

			// Checked once, and used both for the elevation decision and for --poeireang.
			bool privs = admin_privs();

			bool enableUpdates = true;

			String pbmname = @"Polarbar";
			FX_dir = "";
			fx = "";

			// see if we are wanted by java from console or MessageBox
			nonGUI = (Console.In !=  StreamReader.Null); // that test not good if running in elevated mode
			if (nonGUI) {
				// When Win32.isWindowsExe reports true for this exe, message boxes are used even
				// if console input exists.
				if (Win32.isWindowsExe(p_exe)) nonGUI = false;

			}
			// see if updates are disabled
			String update_enable = Environment.GetEnvironmentVariable("PBM_UPDATE_ENABLE", EnvironmentVariableTarget.Process);
			// Only the exact, case-sensitive text "NO" disables updates here. --EnableUpdate and
			// --NoUpdates are read afterwards and override it.
			if (null != update_enable && @"NO" == update_enable) {
				String machineName = Environment.MachineName;
				enableUpdates = false;
				if (nonGUI && diagMsgs) Console.WriteLine(@"Disabled updates for " + machineName);
			}

			// process arguments
			expectFX = false;
			expectJar = false;
			if (arguments.Length != 0) {
				// expectFX and expectJar make the next argument a value rather than an option.
				// Example: "-FX C:\fx --jar Foo -d" gives fx "C:\fx", pbmname "Foo" and pbmargs "
				// -d". A trailing -FX leaves fx as "".
				foreach (String arg in arguments) {
					if (expectFX) {
						fx = arg;
						expectFX = false;
						// "*" drops JavaFX entirely and "?" defers to the search after the
						// elevation check. Any other value is checked as a directory later.
						if (@"*".Equals(fx)) {
							needFX = false;
						} else if(@"?".Equals(fx)) searchFX = true;
					} else if (expectJar) {
						pbmname = arg;
						expectJar = false;
					} else if (@"--ShowIcons".Equals(arg,StringComparison.OrdinalIgnoreCase)) {
						showicons = true;
					} else if (@"--HideIcons".Equals(arg,StringComparison.OrdinalIgnoreCase)) {
						hideicons = true;
					} else if (@"--ReInstall".Equals(arg,StringComparison.OrdinalIgnoreCase)) {
						reinstall = true;
					} else if (@"--Install".Equals(arg,StringComparison.OrdinalIgnoreCase)) {
						// --Install implies reinstall, so it runs the full reinstall sequence and
						// then also offers the Default Programs page.
						reinstall = true;
						install = true;
					} else if (@"--UnInstall".Equals(arg,StringComparison.OrdinalIgnoreCase)) {
						uninstall = true;
					} else if (@"-FX".Equals(arg,StringComparison.OrdinalIgnoreCase)) {
						expectFX = true;
					} else if (@"--poeireang".Equals(arg,StringComparison.OrdinalIgnoreCase)) {
						// Pauses before exit only in an elevated console. This is the option the
						// elevated restart prepends, so its window stays readable.
						waitKey = privs && nonGUI;
					} else if (@"--EnableUpdate".Equals(arg,StringComparison.OrdinalIgnoreCase)) {
						enableUpdates = true;
					} else if (@"--NoUpdates".Equals(arg,StringComparison.OrdinalIgnoreCase)) {
						enableUpdates = false;
					} else if (@"--jar".Equals(arg,StringComparison.OrdinalIgnoreCase)) {
						expectJar = true;
					} else if (@"--filter".Equals(arg,StringComparison.OrdinalIgnoreCase)) {
						filter = true;
					} else if (@"-?".Equals(arg) || @"/?".Equals(arg) ||
							   @"/h".Equals(arg) || @"-h".Equals(arg) || 
							   @"--help".Equals(arg,StringComparison.OrdinalIgnoreCase)) {
						// Help is printed and the launcher returns 0 at once, ignoring any other
						// options. The -?, /?, /h and -h forms are case-sensitive.
						String[] opts = new String[] {
							@"Polarbar Mailer launcher. With no options, runs Polarbar Mailer.",
							@"",
							@"Launcher options (not case sensitive) alter or override behaviour:",
							@" --Install - perform initial setup of Polarbar Mailer. May require -FX option",
							@" --UnInstall - undo setup of Polarbar Mailer",
							@" --HideIcons - remove Start Menu and Desktop icons if present",
							@" --ShowIcons - replace Start Menu icon. May require -FX option",
							@" --Help, -h, /h, -? or /? - you already know what these do",
							@" (Polarbar Mailer is not run when preceding options are used.)",
							@" -FX path - specifies location of JavaFX if not using JAVAFX_HOME or",
							@"  Java 8. Use -FX * for Java 8, -FX ? to attempt search for OpenJFX",
							@"  (searching is slow and may find the wrong OpenJFX.)",
							@" --EnableUpdate - set PBM_UPDATE_ENABLE=OK (default unless PBM_UPDATE_ENABLE=NO)",
							@" --NoUpdates - don't set PBM_UPDATE_ENABLE=OK (default if PBM_UPDATE_ENABLE=NO)",
							@"",
							@"Any other parameters are passed to Polarbar Mailer (e.g. -d)"
						};
						if (nonGUI) Console.WriteLine(String.Join("\n", opts));
						else System.Windows.Forms.MessageBox.Show(String.Join("\n", opts), boxHead,
																  System.Windows.Forms.MessageBoxButtons.OK,
																  System.Windows.Forms.MessageBoxIcon.Information);
						waitForKey(waitKey);
						return 0;
					} else {
						// need to quote arguments with embedded spaces to reach Polarbar app
						if (-1 == arg.IndexOfAny(new Char[] { ' ','?','&' })) pbmargs = pbmargs + " " + arg;
						else pbmargs = pbmargs + " \"" + arg + "\"";
					}
				}
				// cmdline_args shows the raw text as typed, while pbmargs shows what will be
				// forwarded to the jar.
				if (nonGUI && diagMsgs) Console.WriteLine("arguments: " + cmdline_args() + "\npbmargs  : " + pbmargs);
			}
			// Hiding icons and uninstalling need neither Java nor JavaFX, so all lookups are
			// skipped for them.
			if (!hideicons && !uninstall) {
				// PATH is searched first. JAVA_HOME\bin\java.exe is tried only if that fails, and
				// only if the variable is set.
				bool javaFound = Win32.findOnPath("java.exe", out jpath);
				if (!javaFound) {
					jpath = Environment.GetEnvironmentVariable("JAVA_HOME", EnvironmentVariableTarget.Process);
					if (null != jpath) {
						jpath = jpath + Path.DirectorySeparatorChar + "bin" + 
							Path.DirectorySeparatorChar + "java.exe";
						javaFound = File.Exists(jpath);
					}
				}
				if (!javaFound) {
					if (nonGUI) Console.WriteLine("Unable to find java.exe using PATH or JAVA_HOME");
					else System.Windows.Forms.MessageBox.Show("Unable to find java.exe using PATH or JAVA_HOME", errHead, 
															  System.Windows.Forms.MessageBoxButtons.OK, 
															  System.Windows.Forms.MessageBoxIcon.Hand);
					waitForKey(waitKey);
					// Exit code 4 is used for each missing prerequisite: Java, the jar or JavaFX.
					return 4;
				}
				if (nonGUI && diagMsgs) Console.WriteLine("Found " + jpath);
				// The Java 8 check runs only when no -FX was given. GetFullVersion captures the
				// stderr of "java -fullversion", and a "1.8.0_" in it is treated like "-FX *".
				if (@"" == fx) {
					// test for Java 8
					String result = GetFullVersion(jpath);
					if (result.Contains(@"1.8.0_")) {	// java 8 already now
						needFX = false;
						fx = "*";
					}
				}
				// From here on jpath is the bin directory, so java.exe, javaw.exe or ".." can be
				// appended to it.
				jpath = Path.GetDirectoryName(jpath);

				// The jar is only needed for a run. The current directory is tried before the
				// launcher's own directory, e.g. pbmname "Polarbar" gives "Polarbar.jar" in each.
				if (!showicons && !reinstall) {
					JarPath = Directory.GetCurrentDirectory() + Path.DirectorySeparatorChar + pbmname + ".jar";
					bool jarFound = File.Exists(JarPath);
					if (!jarFound) {
						JarPath = p_workdir + Path.DirectorySeparatorChar + pbmname + ".jar";
						jarFound = File.Exists(JarPath);
						if (!jarFound) {
							if (nonGUI) Console.WriteLine("Unable to find " + JarPath);
							else System.Windows.Forms.MessageBox.Show("Unable to find " + JarPath, errHead, 
																	  System.Windows.Forms.MessageBoxButtons.OK, 
																	  System.Windows.Forms.MessageBoxIcon.Hand);
							waitForKey(waitKey);
							return 4;
						}
					}
					if (nonGUI && diagMsgs) Console.WriteLine("Found " + JarPath);
				}
				// Only an explicit path or JAVAFX_HOME is verified here. A -FX path is used as
				// given, while JAVAFX_HOME gets "lib" appended before checkFXJar is looked for.
				if ("?" != fx && "*" != fx && needFX) {
					FX_dir = Environment.GetEnvironmentVariable("JAVAFX_HOME", EnvironmentVariableTarget.Process);
					bool fxFound;
					if ("" != fx) {
						FX_dir = fx;
						fxFound = File.Exists(FX_dir + Path.DirectorySeparatorChar + checkFXJar);
					} else if (null != FX_dir) {
						FX_dir = FX_dir + Path.DirectorySeparatorChar + "lib";
						fxFound = File.Exists(FX_dir + Path.DirectorySeparatorChar + checkFXJar);
					} else fxFound = false;
					if (!fxFound) {
						if (nonGUI) Console.WriteLine("Unable to find JavaFX. Set/check JAVAFX_HOME or use -FX option");
						else System.Windows.Forms.MessageBox.Show("Unable to find JavaFX. Set/check JAVAFX_HOME or use -FX option", errHead, 
																  System.Windows.Forms.MessageBoxButtons.OK, 
																  System.Windows.Forms.MessageBoxIcon.Hand);
						waitForKey(waitKey);
						return 4;
					}
					if (nonGUI && diagMsgs) Console.WriteLine("Found " + FX_dir + Path.DirectorySeparatorChar + checkFXJar);
				}

			} // not just a -hideicons or -uninstall action

			// install always comes with reinstall, so listing it here changes nothing, but it
			// keeps the list complete.
			bool anyAction = hideicons || showicons || install || reinstall || uninstall;
			// Actions write to the registry and need admin rights, so the launcher restarts itself
			// through UAC and returns the child's exit code.
			if (anyAction && !privs) {
				if (nonGUI) Console.WriteLine("In order to perform the selected action, this program needs to run elevated. It will now restart.");
				string argstring = "";
				// Passes the "*" choice on, whether it came from the user or from Java 8
				// detection.
				if (@"*" == fx && !needFX) argstring = " -FX * ";
				// The raw command line is reused rather than arguments, so quoting and backslashes
				// reach the elevated copy unchanged.
				ProcessStartInfo elvInfo = new ProcessStartInfo(p_exe, "--poeireang " + argstring + cmdline_args());
				// If the UAC prompt is declined, Process.Start throws; the empty catch then leaves
				// ExitCode at 0.
				elvInfo.Verb = "runas";
				int ExitCode = 0;
				try {
					Process elvPro = Process.Start(elvInfo);
					
					// Waits 1 second in GUI mode or 60 in console mode. If the child is still
					// running then, ExitCode stays 0 and the child carries on alone.
					int timeInterval = 1000;
					if (nonGUI) timeInterval = 60000;
					if (elvPro.WaitForExit(timeInterval)) // if done in less than x seconds
						ExitCode = elvPro.ExitCode;
					if (0 != ExitCode) {
						if (nonGUI) Console.WriteLine("An error occurred, exit code: " + ExitCode);
						else System.Windows.Forms.MessageBox.Show("An error occurred, exit code: " + ExitCode, errHead, 
																  System.Windows.Forms.MessageBoxButtons.OK,
																  System.Windows.Forms.MessageBoxIcon.Hand);					
						waitForKey(waitKey);
					}
				}
				catch {
					/* elevation canceled */
				}
				return ExitCode;
			} else if (!anyAction && privs) {
				// A plain run must not start the mail program with admin rights, so it exits with
				// code 8.
				if (nonGUI) Console.WriteLine("This program is running elevated. For this action, it should not.");
				else System.Windows.Forms.MessageBox.Show("This program is running elevated. For this action, it should not.", errHead, 
														  System.Windows.Forms.MessageBoxButtons.OK, 
														  System.Windows.Forms.MessageBoxIcon.Exclamation);
				waitForKey(waitKey);
				return 8;
			} else {
				if (!hideicons && !uninstall) {
					// The search happens only for "-FX ?" and only after the elevation check, so
					// the slow scan is not done twice.
					if (@"" == FX_dir && needFX && searchFX) {
						if (nonGUI) Console.WriteLine("Searching for JavaFX");
						// The first scan covers the Java home, the parent of bin. Hits there set
						// FX_in_Java, and only the first hit is made absolute.
						string[] hits = FindPath(jpath + Path.DirectorySeparatorChar + @"..",
												 checkFXJar).ToArray();
						if (hits.Length == 0) {
							if (nonGUI) Console.WriteLine("Full search for JavaFX: this is quite slow");
							string sysdrive = Environment.GetEnvironmentVariable("SystemDrive", EnvironmentVariableTarget.Process);
							// Nothing under Java, so the whole system drive is scanned. FindPath
							// skips the Windows folder, links and unreadable folders.
							hits = FindPath(sysdrive + Path.DirectorySeparatorChar,
											checkFXJar).ToArray();
						} else {
							hits[0] = Path.GetFullPath(hits[0]);
							FX_in_Java = true;
						}
						// Picks the hit with the newest creation time. For UTC values ToBinary
						// grows with the time, and on a tie the earlier hit is kept. With no hits,
						// winner stays "" and the launcher exits with 4.
						long newest = 0;
						string winner = "";
						foreach(string hit in hits) {
							DateTime when = File.GetCreationTimeUtc(hit);
							if (nonGUI && diagMsgs) Console.WriteLine(" found " + hit + " " + when);
							long stamp = when.ToBinary();
							if (stamp > newest) {
								newest = stamp;
								winner = hit;
							}
						}
						if (winner.Length > 0) {
							if (nonGUI) Console.WriteLine(" using " + winner);
							FX_dir = winner;
						} else {
							if (nonGUI) Console.WriteLine("Unable to find JavaFX");
							else System.Windows.Forms.MessageBox.Show("Unable to find JavaFX", errHead, 
																	  System.Windows.Forms.MessageBoxButtons.OK, 
																	  System.Windows.Forms.MessageBoxIcon.Hand);
							waitForKey(waitKey);
							return 4;
						}
						if (nonGUI && diagMsgs) Console.WriteLine("Found " + FX_dir + Path.DirectorySeparatorChar + checkFXJar);
					}
					if (!showicons && !reinstall) {
						// java.exe keeps the program's output in the console, while javaw.exe runs
						// it without a console window in GUI mode.
						if (nonGUI) javaloc = jpath + Path.DirectorySeparatorChar + "java.exe";
						else javaloc = jpath + Path.DirectorySeparatorChar + "javaw.exe";
					}
				}
				
				// Only one action runs, in this priority: hide, then show, then uninstall, then
				// (re)install.
				if (hideicons || showicons || reinstall || uninstall) {
					if (hideicons) {
						if (nonGUI && diagMsgs) Console.WriteLine("Handling --hideicons");
						hide_icons(); // done for both install keys
					} else if (showicons) {
						if (nonGUI && diagMsgs) Console.WriteLine("Handling --showicons");
						show_icons(HKCU); // may reenable old start menu icon
					} else if (uninstall) {
						if (nonGUI && diagMsgs) Console.WriteLine("Handling --uninstall");
						hide_icons(); // done for both install keys
						unSetupRegistry(); // done for HKLM & HKCU
						Win32.broadcastSettingChanged();
					} else {
						if (nonGUI && diagMsgs) Console.WriteLine("Handling --[re]install");
						// The old registration is cleared before the new one is written, so stale
						// commands with outdated -FX paths do not survive.
						hide_icons(); // done for both install keys
						unSetupRegistry(); // done for HKLM & HKCU
						setupRegistry();
						show_icons(HKCU); // may reenable old start menu icon
						if (nonGUI && diagMsgs) Console.WriteLine("Broadcasting");
						// Tells running programs that settings changed, after all registry writes
						// are done.
						Win32.broadcastSettingChanged();
						if (install) {
							Process p = new Process();
							System.Threading.Thread.Sleep(250);
							if (nonGUI) Console.WriteLine("Starting Windows Default Programs selection");
							String option = "pageFileAssoc";
							bool select = false;

							// Windows 10 uses the default-apps page. Other versions use the
							// file-association page, where the user has to find MAILTO.
							if (isWin10()) {
								option = "pageDefaultProgram";
								System.Windows.Forms.DialogResult win10rslt =
									System.Windows.Forms.MessageBox.Show("Do you wish to select " + p_canonical + " as your default Email app?\n\n" +
																		 "If so, the Windows Default apps selection window will open. Select Polarbar Mailer Launcher for Email.\n\n" +
																		 "(E-mail links on web pages are processed by the default Email app.)", 
																		 boxHead, System.Windows.Forms.MessageBoxButtons.YesNo,
																		 System.Windows.Forms.MessageBoxIcon.Question);
								select = (System.Windows.Forms.DialogResult.Yes == win10rslt);
							} else { // generic advice
								System.Windows.Forms.DialogResult genrslt =
									System.Windows.Forms.MessageBox.Show("Do you wish to select " + p_canonical + " as your default mailto handler?\n\n" +
																		 "If so, the Windows Default Programs selection window will open.\n" +
																		 "Then scroll down to MAILTO (near the bottom) & select Polarbar.\n\n" +
																		 "(E-mail links on web pages are processed by the default mailto handler.)",
																		 boxHead, System.Windows.Forms.MessageBoxButtons.YesNo, 
																		 System.Windows.Forms.MessageBoxIcon.Question);
								select = (System.Windows.Forms.DialogResult.Yes == genrslt);
							}
							if (select) {
								// Opens the Default Programs control panel page and waits for it
								// to close before returning 0.
								p.StartInfo.FileName = @"control.exe";
								p.StartInfo.Arguments = @"/name Microsoft.DefaultPrograms /page " + option;
								p.Start();
								p.WaitForExit();
							}
						}
					}
					return 0;
				} else {
					if (filter) {
						// in case the mailto is buried in arguments
						if (-1 != pbmargs.IndexOf("mailto:")) {
							if (nonGUI && diagMsgs) Console.WriteLine("Sanitizing mailto:" + pbmargs);
							int mtidx = pbmargs.IndexOf("mailto:");
							// Each pass-through argument was added after a space, so pbmargs
							// starts with " " and mtidx - 1 is always a valid index.
							bool quoted = '"' == pbmargs[mtidx - 1];	// quoted above for its space, ? or &: the quotes are dropped
							string first_part = pbmargs.Substring(0, quoted ? mtidx - 1 : mtidx);
							string postmailto = pbmargs.Substring(mtidx);
							// Only the first quote after "mailto:" is removed, which is the
							// closing one added when the argument was quoted.
							if (quoted) postmailto = postmailto.Remove(postmailto.IndexOf('"'), 1);
							// Splitting on space, & and ? separates the address, the query pairs
							// and any later arguments. Unrecognised tokens, including empty ones,
							// go to remainder.
							string[] items = postmailto.Split(new char[3] { ' ','&','?' });
							string mailtopart = "";
							string subject = "";
							string remainder = "";
							foreach(string token in items) {
								if (token.IndexOf("mailto:") == 0) {
									mailtopart = token;
								} else if (token.IndexOf("subject=") == 0) {
									subject = token;
								} else if (token.IndexOf("cc=") == 0) {
									continue;
								} else if (token.IndexOf("bcc=") == 0) {
									continue;
								} else if (token.IndexOf("body=") == 0) {
									continue;
								} else {
									remainder = remainder + " " + token;
								}
							}
							if (subject.Length > 0) subject = "?" + subject;
							// Joining leaves runs of spaces, e.g. after an empty remainder, and
							// the regex collapses them to one before trimming.
							pbmargs = Regex.Replace(first_part + " " + mailtopart + subject  + " " + remainder, "\\s{2,}", " ").Trim();
							if (nonGUI && diagMsgs) Console.WriteLine("Sanitized mailto: " + pbmargs);
						}
					}
					ProcessStartInfo runINFO = new ProcessStartInfo();
					// Quoted so that a Java path with spaces stays one file name.
					runINFO.FileName = "\"" + javaloc + "\"";		// in case home has blanks
					// The jar is named only by file name in the arguments, so the working
					// directory must be the folder where it was found.
					runINFO.WorkingDirectory = Path.GetDirectoryName(Path.GetFullPath(JarPath));
					string fxinfo = "";
					// JavaFX modules are added from FX_dir only when needFX is set. Java 8 and
					// "-FX *" runs get a plain -jar.
					if (needFX) fxinfo = "--module-path \"" + FX_dir + "\" " + 
							"--add-modules=ALL-MODULE-PATH ";
					runINFO.Arguments = fxinfo + 
							"-jar " + pbmname + ".jar " + pbmargs;
					runINFO.WindowStyle = ProcessWindowStyle.Normal;
					if (nonGUI) runINFO.CreateNoWindow = false;
					else runINFO.CreateNoWindow = true;
					// UseShellExecute must be false for the EnvironmentVariables set below to
					// apply.
					runINFO.UseShellExecute = false;
					if (enableUpdates) {
						if (nonGUI && diagMsgs) Console.WriteLine("Enabling updates");
						// Sets the variable only for the child process, not for the launcher's
						// environment.
						runINFO.EnvironmentVariables["PBM_UPDATE_ENABLE"] = "OK";
					}

					int retcode = 0;
					Process p = new Process();
					if (nonGUI && diagMsgs) {
						Console.WriteLine("Running: " + runINFO.FileName);
						Console.WriteLine("Passing argstring: " + runINFO.Arguments);
						Console.WriteLine("Current directory: " + Directory.GetCurrentDirectory());
						Console.WriteLine("Working directory: " + p_workdir);
						Console.WriteLine("Process directory: " + runINFO.WorkingDirectory);
					}
					p = Process.Start(runINFO);
					// Polls about once a second for 3 seconds in GUI mode or 60 in console mode.
					// If Java exits inside that window, its exit code is returned; otherwise the
					// launcher returns 0 and Java keeps running.
					int waiting = 3;
					int sleeptime = 999;
					if (nonGUI) waiting = 60;
					for (int i = 1; i <= waiting; i++) {
						System.Threading.Thread.Sleep(sleeptime);	// 1 sec
						if (p.HasExited) {
							retcode = p.ExitCode;
							if (nonGUI) Console.WriteLine();
							break;
						}
						if (nonGUI) {
							// In console mode a key press ends the wait early, unless input is
							// redirected, since KeyAvailable cannot be read then.
							if (!Console.IsInputRedirected && Console.KeyAvailable) {
								Console.ReadKey(true);
								break;
							}
						}
					}
					if (nonGUI && 0 == sleeptime) Console.WriteLine();

					if (0 != retcode) {
						if (nonGUI) Console.WriteLine("An error occurred, exit code: " + retcode);
						else System.Windows.Forms.MessageBox.Show("An error occurred, exit code: " + retcode, errHead,
																  System.Windows.Forms.MessageBoxButtons.OK,
																  System.Windows.Forms.MessageBoxIcon.Hand);
					}
					return retcode;
				}
			}
		}

		static void waitForKey(bool needed) {
			// Pauses only when the caller asks, which is when waitKey was set by --poeireang in an
			// elevated console.
			if (needed == false) return;
			Console.Write("Press any key to continue...");
			Console.ReadKey(false);
			Console.WriteLine();
		}

		// Recover entire command line, not drastically modified by parser's backslash handling
		static String cmdline_args() {
			// Removes the first occurrence of argv[0] from the full command line, then strips
			// leading quotes and spaces. Example: '"C:\p\pbm.exe" -FX "C:\fx\"' becomes '-FX
			// "C:\fx\"', with backslashes and quotes kept as typed.
			string cmdl = Environment.CommandLine;
			string prefix = Environment.GetCommandLineArgs()[0];
			return cmdl.Remove(cmdl.IndexOf(prefix), prefix.Length).TrimStart(new char[2] { '\"', ' ' });
		}

		static List<String> FindPath(String path, String lookFor) {
			// Returns every subdirectory below path that directly contains lookFor, depth first.
			// The starting path itself is not tested for the file.
			List<string> found = new List<string>();
			string winDir = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
			// Skips the Windows folder, but only when path equals its text exactly, ignoring case,
			// as it does when the scan starts at the drive root.
			if (winDir.Equals(path,StringComparison.OrdinalIgnoreCase)) return found;

			FileAttributes attrs;
			try {
				attrs = File.GetAttributes(path);
			} catch (IOException) {
				return found;	// vanished during the search, or path too long
			}
			// Junctions and symbolic links are not followed, which prevents loops and scanning the
			// same tree twice.
			if (0 != (attrs & FileAttributes.ReparsePoint)) {
				return found;	// do not search any junctions or symbolic links
			}
			string[] dirs = SubDirectories(path);
			if (null != dirs) {
				foreach (string newdir in dirs) {
					if (File.Exists(newdir + Path.DirectorySeparatorChar + lookFor)) {
						found.Add(newdir);
					}
					// Recurses into every subdirectory, whether or not it matched, so nested
					// copies are found as well.
					found.AddRange(FindPath(newdir, lookFor));
				}
			}

			return found;
		}

		static string[] SubDirectories(string onePath) {
			// Returns null instead of throwing when a directory cannot be listed, and FindPath
			// treats that as having no children.
			string[] dirs = null;
			try {
				dirs = Directory.GetDirectories(onePath);
			} catch (UnauthorizedAccessException) {} catch (IOException) {}	// path too long, or vanished during the search
			return dirs;
		}
	
		// registry and icon helpers
		// Registry settings
		static void setupRegistry() {
			// Most values go under install_key. The HKCR entries and the empty FileAssociations
			// and StartMenu subkeys use their own roots.
			string install_key = HKLM;
			if (nonGUI && diagMsgs) Console.WriteLine(" setupRegistry()");

			// "-FX ?" makes each launch search again when JavaFX lives inside Java. Otherwise the
			// resolved FX_dir is fixed in the command, and Java 8 or "*" runs get "-FX *".
			string suffix = "";
			if (needFX) {
				if (FX_in_Java) suffix = " -FX ?";
				else suffix = " -FX \"" + FX_dir + "\"";
			} else if (@"*".Equals(fx)) suffix = " -FX *";

			// Appends to the shared fields, so the commands written below and any later use of
			// them carry the suffix.
			p_showcmd = p_showcmd + suffix;
			// Example: '"C:\p\pbm.exe" -FX * -mailto "%1"'. Windows replaces %1 with the clicked
			// mailto URL.
			p_mailtocmd = p_mailtocmd + suffix + " -mailto \"%1\"";
			p_reinstallcmd = p_reinstallcmd + suffix;
			// The "open" verb's command is what Windows runs for a mailto link routed to p_progid.
			Registry.SetValue(HKCR + @"\" + p_progid + @"\shell\open\command", "", p_mailtocmd, RegistryValueKind.String);	// Verb name open specifies default action
			Registry.SetValue(HKCR + @"\" + p_progid, "", p_URL_name);
			Registry.SetValue(HKCR + @"\" + p_progid, "EditFlags", 2, RegistryValueKind.DWord);
			Registry.SetValue(HKCR + @"\" + p_progid, "FriendlyTypeName", p_URL_name);
			Registry.SetValue(HKCR + @"\" + p_progid + @"\DefaultIcon", "", p_icon);
	
			Registry.SetValue(install_key + @"\" + p_mailclient_key, "", p_canonical);
			Registry.SetValue(install_key + @"\" + p_mailclient_key + @"\DefaultIcon", "", p_icon);

			Registry.SetValue(install_key + @"\" + p_mailclient_key + @"\InstallInfo",
							  "HideIconsCommand", p_hidecmd);
			Registry.SetValue(install_key + @"\" + p_mailclient_key + @"\InstallInfo",
							  "ShowIconsCommand", p_showcmd);
			Registry.SetValue(install_key + @"\" + p_mailclient_key + @"\InstallInfo",
							  "ReinstallCommand", p_reinstallcmd);
			// Written as 0 here; show_icons sets it to 1 once the Start Menu shortcut exists.
			Registry.SetValue(install_key + @"\" + p_mailclient_key + @"\InstallInfo",
							  "IconsVisible", 0, RegistryValueKind.DWord);
			Registry.SetValue(install_key + @"\" + p_mailclient_key + @"\shell\open\command", "",
							  p_mailtocmd);
			Registry.SetValue(install_key + @"\" + p_mailclient_key + @"\Protocols\mailto", "", p_URL_name);
			Registry.SetValue(install_key + @"\" + p_mailclient_key + @"\Protocols\mailto",
							  "EditFlags", 2, RegistryValueKind.DWord);
			Registry.SetValue(install_key + @"\" + p_mailclient_key + @"\Protocols\mailto",
							  "FriendlyTypeName", p_URL_name);
			// An empty "URL Protocol" value marks the key as a URL protocol handler for Windows.
			Registry.SetValue(install_key + @"\" + p_mailclient_key + @"\Protocols\mailto", "URL Protocol", "");
			Registry.SetValue(install_key + @"\" + p_mailclient_key + @"\Protocols\mailto\DefaultIcon", "", p_icon);
			Registry.SetValue(install_key + @"\" + p_mailclient_key + @"\Protocols\mailto\shell\open\command", "",
								p_mailtocmd);
			Registry.SetValue(install_key + @"\" + p_capabilitypath_key, "ApplicationDescription", p_description);
			Registry.SetValue(install_key + @"\" + p_capabilitypath_key, "ApplicationIcon",p_icon);
			Registry.SetValue(install_key + @"\" + p_capabilitypath_key, "ApplicationName", p_canonical);
			// These subkeys are created under HKLM directly, whatever install_key holds.
			Registry.LocalMachine.CreateSubKey(p_capabilitypath_key + @"\FileAssociations").Close();
			Registry.LocalMachine.CreateSubKey(p_capabilitypath_key + @"\StartMenu").Close();
			Registry.SetValue(install_key + @"\" + p_capabilitypath_key + @"\URLAssociations",
							  "mailto", p_progid);
			// Lists the application under RegisteredApplications, pointing to its capabilities
			// key, so it can appear in the default-programs UI.
			Registry.SetValue(install_key + @"\SOFTWARE\RegisteredApplications", p_canonical,
							  p_capabilitypath_key);
		}

		static void unSetupRegistry() {
			// Clears two fixed older program IDs, then the current one. DeleteSubKeyTree with
			// false does not throw when a key is missing.
			if (nonGUI && diagMsgs) Console.WriteLine(" unSetupRegistry()");
			// Code generic enough to delete any install
			string prog = @"Polarbar";

			// The fixed ID is skipped when it equals the current p_progid, since that one is
			// removed at the end anyway.
			if (prog == p_progid) {
				/* don't trash our own case */
			} else {
				deleteValue(Registry.CurrentUser, @"SOFTWARE\RegisteredApplications", prog);
				deleteValue(Registry.LocalMachine, @"SOFTWARE\RegisteredApplications", prog);

				Registry.CurrentUser.DeleteSubKeyTree(@"SOFTWARE\Clients\Mail\" + prog, false);
				Registry.LocalMachine.DeleteSubKeyTree(@"SOFTWARE\Clients\Mail\" + prog, false);

				Registry.ClassesRoot.DeleteSubKeyTree(prog, false);
	            
				deleteValue(Registry.CurrentUser,
					@"Software\Microsoft\Windows\CurrentVersion\ApplicationAssociationToasts", prog);
				deleteValue(Registry.CurrentUser,
					@"Software\Microsoft\Windows\Roaming\OpenWith\UrlAssociations\mailto", prog);
				deleteValue(Registry.CurrentUser,
					@"Software\Microsoft\Windows\Shell\Associations\UrlAssociations\mailto", prog);
			}

			// The same cleanup is repeated for a second fixed program ID.
			prog = @"Polarbar.mailto";	// edge case

			if (prog == p_progid) {
				/* don't trash our own case */
			} else {
				deleteValue(Registry.CurrentUser, @"SOFTWARE\RegisteredApplications", prog);
				deleteValue(Registry.LocalMachine, @"SOFTWARE\RegisteredApplications", prog);

				Registry.CurrentUser.DeleteSubKeyTree(@"SOFTWARE\Clients\Mail\" + prog, false);
				Registry.LocalMachine.DeleteSubKeyTree(@"SOFTWARE\Clients\Mail\" + prog, false);

				Registry.ClassesRoot.DeleteSubKeyTree(prog, false);
	            
				deleteValue(Registry.CurrentUser,
					@"Software\Microsoft\Windows\CurrentVersion\ApplicationAssociationToasts", prog);
				deleteValue(Registry.CurrentUser,
					@"Software\Microsoft\Windows\Roaming\OpenWith\UrlAssociations\mailto", prog);
				deleteValue(Registry.CurrentUser,
					@"Software\Microsoft\Windows\Shell\Associations\UrlAssociations\mailto", prog);
			}
			// last built-in chance to delete the case
			Microsoft.Win32.RegistryKey Rclientkey = Registry.CurrentUser.OpenSubKey(@"SOFTWARE\RegisteredApplications", true);
			// OpenSubKey returns null when the key is missing, so both hives are checked before
			// deleting the p_canonical value.
			if (null != Rclientkey) {
				Rclientkey.DeleteValue(p_canonical, false);
				Rclientkey.Close();
			}
			Rclientkey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\RegisteredApplications", true);
			if (null != Rclientkey) {
				Rclientkey.DeleteValue(p_canonical, false);
				Rclientkey.Close();
			}
			// Removes the current mail-client key from both hives and the current program ID, with
			// its association values, from HKCR.
			Registry.CurrentUser.DeleteSubKeyTree(p_mailclient_key, false);
			Registry.LocalMachine.DeleteSubKeyTree(p_mailclient_key, false);
			Registry.ClassesRoot.DeleteSubKeyTree(p_progid, false);
	            
			deleteValue(Registry.CurrentUser, @"Software\Microsoft\Windows\CurrentVersion\ApplicationAssociationToasts", p_progid);
			deleteValue(Registry.CurrentUser, @"Software\Microsoft\Windows\Roaming\OpenWith\UrlAssociations\mailto", p_progid);
			deleteValue(Registry.CurrentUser, @"Software\Microsoft\Windows\Shell\Associations\UrlAssociations\mailto", p_progid);
		}

		// Icon business
		static void show_icons(string install_key) {
			// Has no leading space, unlike setupRegistry's suffix, because it forms the shortcut's
			// whole argument string.
			if (nonGUI && diagMsgs) Console.WriteLine(" showIcons()");
			String startMenu;
			bool found;
			String suffix = "";

			if (needFX) {
				if (FX_in_Java) suffix = "-FX ?";
				else suffix = "-FX \"" + FX_dir + "\"";
			} else if(@"*".Equals(fx)) suffix = "-FX *";

			// With no Start Menu folder, nothing is created and IconsVisible is left alone.
			found = MyStartMenuDirectory(out startMenu);
			if (found) {
				CreateShortcut("Polarbar Mailer", startMenu + Path.DirectorySeparatorChar + @"Programs", p_exe, suffix, p_exe,
							   p_description, p_workdir);
			} else return;
			// Marks icons as visible under install_key, using p_canonical as the client key name.
			Registry.SetValue(install_key + @"\SOFTWARE\Clients\Mail\" + p_canonical + @"\InstallInfo",
							  "IconsVisible", 1, RegistryValueKind.DWord);
		}

		static void hide_icons() {
			// Deletes the shortcut from the desktop, from the Start Menu root and from Start
			// Menu\Programs, wherever it exists.
			if (nonGUI && diagMsgs) Console.WriteLine(" hideIcons()");
			String desktopDir;
			bool found = MyDesktopDirectory(out desktopDir) ;
			if (found) {
				string lnk = desktopDir + Path.DirectorySeparatorChar + @"Polarbar Mailer.lnk";
				if (File.Exists(lnk)) File.Delete(lnk);
			}
			String startMenu;
			found = MyStartMenuDirectory(out startMenu);
			if (found) {
				string lnk = startMenu + Path.DirectorySeparatorChar + @"Polarbar Mailer.lnk";
				if (File.Exists(lnk)) File.Delete(lnk);
				lnk = startMenu + Path.DirectorySeparatorChar + @"Programs" + Path.DirectorySeparatorChar +  @"Polarbar Mailer.lnk";
				if (File.Exists(lnk)) File.Delete(lnk);
			}
			object was;
			// Registry.GetValue returns null when the key is missing and the default 2 when only
			// the value is missing. So an existing key without the value also gets IconsVisible =
			// 0, while a missing key is skipped.
			was = Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Clients\Mail\Polarbar Mailer\InstallInfo",
									"IconsVisible", 2);
			if (null != was) {
				if (0 != (int)was) {
					Registry.SetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Clients\Mail\Polarbar Mailer\InstallInfo", 
									  "IconsVisible", 0, RegistryValueKind.DWord);
				}
			}
			was = Registry.GetValue(@"HKEY_CURRENT_USER\SOFTWARE\Clients\Mail\Polarbar Mailer\InstallInfo",
									"IconsVisible", 2);
			if (null != was) {
				if (0 != (int)was) {
					Registry.SetValue(@"HKEY_CURRENT_USER\SOFTWARE\Clients\Mail\Polarbar Mailer\InstallInfo", 
									  "IconsVisible", 0, RegistryValueKind.DWord);
				}
			}
		}

		public static void CreateShortcut(string shortcutName, string shortcutPath, string targetFileLocation,
										  string targetArguments, string icon, string description, string workdir) {
			// Builds and saves a .lnk through the Windows Script Host COM shortcut object, using
			// the given target, arguments, icon, description and working directory.
			string shortcutLocation = Path.Combine(shortcutPath, shortcutName + ".lnk");
			IWshRuntimeLibrary.WshShell shell = new IWshRuntimeLibrary.WshShell();
			IWshRuntimeLibrary.IWshShortcut shortcut = (IWshRuntimeLibrary.IWshShortcut)shell.CreateShortcut(shortcutLocation);
			shortcut.TargetPath = targetFileLocation;
			shortcut.Arguments = targetArguments;
			shortcut.IconLocation = icon;
			shortcut.Description = description;
			shortcut.WorkingDirectory = workdir;
			shortcut.Save();
		}

		// useful helpers
		static bool MyDesktopDirectory(out String desktopDir) {
			// GetFolderPath returns "" when the folder is unavailable, which is how found becomes
			// false.
			desktopDir = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
			return (@"" != desktopDir);
		}

		static bool MyStartMenuDirectory(out String startMenu) {
			startMenu = Environment.GetFolderPath(Environment.SpecialFolder.StartMenu);
			return (@"" != startMenu);
		}

		static bool admin_privs() {
			// Treats the process as elevated when the owner SID of its token is the built-in
			// Administrators group.
			return System.Security.Principal.WindowsIdentity.GetCurrent().Owner
				   .IsWellKnown(System.Security.Principal.WellKnownSidType.BuiltinAdministratorsSid);
		}

		static String GetFullVersion(String path) {
			// "java -fullversion" writes its version to stderr, so stderr alone is redirected and
			// read.
			ProcessStartInfo gfv = new ProcessStartInfo(path, "-fullversion");
			gfv.CreateNoWindow = true;
			gfv.UseShellExecute = false;
			gfv.RedirectStandardError = true;
			Process p = Process.Start(gfv);
			// Synchronously read the standard error of the spawned process. 
			StreamReader reader = p.StandardError;
			// Reading to the end before WaitForExit avoids blocking if the child fills the pipe.
			string result = reader.ReadToEnd();
	
			// Wait for the process to exit.
			p.WaitForExit();

			return result;
		}
		static bool isWin10() {
			// Decides only from the ProductName prefix "Windows 10".
			string productName = (string)Microsoft.Win32.Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows NT\CurrentVersion", "ProductName", null);
			return productName.StartsWith(@"Windows 10");
		}
	}
}
