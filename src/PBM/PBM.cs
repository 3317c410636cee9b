using System;
using System.IO;
using System.Diagnostics;
using Microsoft.Win32;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace PBM {
  /// <summary>
  /// The launcher finds Java, JavaFX and the jar and starts the mail client. It also registers the
  /// mail handler, manages shortcuts and uninstalls, restarting itself elevated for those actions.
  /// </summary>
  partial class PBM {
    // constants that the .Net methods handle unintuitively
    private const string HKCR = "HKEY_CLASSES_ROOT";
    private const string HKLM = "HKEY_LOCAL_MACHINE";
    private const string HKCU = "HKEY_CURRENT_USER";
    // constants to change for each different app:
    //  in later code - 'Polarbar': different JAR name
    //  also in later code, sometimes PBM internal user-visible texts change
    // registration keys
    private const string p_progid = "Polarbar.Mailer";    // registry key of default mailer
      // and progID for mailto description, FileType, and shortcut
    private const string p_description = "Polarbar is an email application using Java";
    private const string p_canonical = "Polarbar Mailer";    // name for registry entries                                        
    private const string p_URL_name = "Polarbar Mailer URL"; // FriendlyTypeName for mailto
    private const string p_mailclient_key = @"SOFTWARE\Clients\Mail\Polarbar Mailer";
    private const string p_capabilitypath_key = @"SOFTWARE\Clients\Mail\Polarbar Mailer\Capabilities";
    // data values to save in registry
    private const string s_description = "Polarbar Mailer";
    // settings 
    private const bool desktopIcon = false;        // we don't install any Desktop icon 
    private const string iconHelp = "Start Menu icon";
    private const string checkFXJar = "javafx.base.jar";   // file expected in t least JavaFX 11

    // UI mode = gui or command line or launched icon (console not present / redirectedy)
    // when UI boolean true, put message in console, else use MessageBox
    private const string boxHead = "Polarbar Mailer launcher";
    private const string errHead = "Polarbar Mailer launcher error";
    private const bool diagMsgs = true;

    /*
     *  Launch logic, registry setup, shortcut setup
     * 
     * This code is required to setup mailer registration of Polarbar Mailer when invoked
     *     without options via Windows Settings - Default Apps - Email    
     */
    [StructLayout (LayoutKind.Auto)]
    struct Settings {
      public bool nonGUI;
      public bool needFX;
      public bool FX_in_Java;
      public string f_dir, fx;
      public string p_showcmd, p_mailtocmd, p_reinstallcmd, p_icon, p_hidecmd,
      p_exe, p_workdir;
    };
    /// <summary>
    /// Returns 0 on success or when the app is still running at the end of the wait. Returns the
    /// app's exit code if it stopped early, 4 when something required is missing, and 8 for a plain
    /// launch while elevated.
    /// </summary>
    static int Main (string [] arguments) {
      Settings v = new Settings ();

      // The full EXE path is written into the registry commands and the shortcut, so moving the
      // EXE requires --reinstall.
      v.p_exe = Process.GetCurrentProcess ().MainModule.FileName; // recipe: run this EXE from Windows mailto
      v.p_workdir = Path.GetDirectoryName (v.p_exe);        // launch Java in this subdir 
      string pexe = "\"" + v.p_exe + "\"";
      // The ",1" icon index is stored in the registry icon entries. The shortcut uses the EXE path
      // alone.
      v.p_icon = pexe + ",1";                // name, 1-up indexing for icons (spec IGNORES ,n!!!)
      v.p_hidecmd = pexe + " --hideicons";         // recipes to run this EXE when installing / uninstalling
      v.p_showcmd = pexe + " --showicons";         // we have to save these in registry for future use
      v.p_mailtocmd = pexe; // when mailing comes, --mailto packs arguments
      v.p_reinstallcmd = pexe + " --reinstall";        // and rerun main

      // ' command line parameter defaults
      string jar = "";        // ' ensure qualified full path if found on path
      bool showicons = false;        // ' EXE option to create shortcuts
      bool hideicons = false;        // ' EXE option to remove (hide advertising for) shortcuts
      bool reInstall = false;        // ' EXE option to reInstall any missing Registry keys
      bool doInstall = false, doUnInstall = false;  // ' EXE options to install / uninstall

      v.needFX = true;        // ' init option to FALSE for No-FX or * (JavaFX builtin)
      bool filter = false;        // ' EXE option to omit timestamp etc
      bool found = false;
      bool searchFX = false;   // -FX ? : search for OpenJFX

      v.FX_in_Java = false;        // JavaFX was found below the Java home

      bool pauseExit = false;     // wait for a key before exiting in a restarted console
      bool elevated = isElevated (); // ' if already running with Admin rights

      bool updates = true;        // ' EXE option to disable updates
      string POLARBAR = "Polarbar";     // ' EXE option -p for alternate JAR
      string pbmargs = "";        // ' EXE argv parameters from all those NOT matching PBM's

      // ' run diagnostics
      string java = "";        // full path to external Java runtime (PATH search java.exe)

      v.f_dir = "";        // where does java module libs live
      v.fx = "";

      // Console.In is StreamReader.Null when no console is attached. Only then is the message box
      // used from the start. The Win32 check on this EXE can still switch a console start back to
      // message boxes.
      v.nonGUI = !(Console.In == StreamReader.Null);

      if (v.nonGUI) {
        if (Win32.isWindowsExe (v.p_exe)) v.nonGUI = false;
      }

    var update_enable = Environment.GetEnvironmentVariable ("PBM_UPDATE_ENABLE", EnvironmentVariableTarget.Process);
      if ((update_enable != null) && ("NO" == update_enable)) {
        string devid = System.Environment.MachineName;
        updates = false;
        if (v.nonGUI) {
          Console.WriteLine ("Disabled updates for " + devid);
        }
      }
      bool setFX = false, setPBM = false;
      if (0 != arguments.Length)        // EXE only invocation = just register as opposed to run app 
      {
        foreach (string arg in arguments) {
          // optional value parameters, accept and consume value ourselves 
          if (setFX) {
            v.fx = arg;
            setFX = false;
            if ("*" .Equals (v.fx))
              v.needFX = false;
            if ("?" .Equals (v.fx))
              searchFX = true;
            continue;
          } else if (setPBM) {
            POLARBAR = arg;
            setPBM = false;
            continue;
          }

          if ("--ShowIcons" .Equals (arg, StringComparison.OrdinalIgnoreCase)) {
            showicons = true;
          } else if ("--HideIcons" .Equals (arg, StringComparison.OrdinalIgnoreCase)) {
            hideicons = true;
          } else if ("--ReInstall" .Equals (arg, StringComparison.OrdinalIgnoreCase)) {
            reInstall = true;
          } else if ("--Install" .Equals (arg, StringComparison.OrdinalIgnoreCase)) {
            reInstall = true;
            doInstall = true;
          } else if ("--UnInstall" .Equals (arg, StringComparison.OrdinalIgnoreCase)) {
            doUnInstall = true;
          } else if ("-FX" .Equals (arg, StringComparison.OrdinalIgnoreCase)) {
            setFX = true;
          } else if ("--poeireang" .Equals (arg, StringComparison.OrdinalIgnoreCase)) {
            // This flag is set only in the elevated, console copy started by the restart below.
            // That copy pauses so its window doesn't close before the output is read.
            pauseExit = elevated && v.nonGUI; // process restart option
          } else if ("--EnableUpdate" .Equals (arg, StringComparison.OrdinalIgnoreCase)) {
            updates = true;
          } else if ("--NoUpdates" .Equals (arg, StringComparison.OrdinalIgnoreCase)) {
            updates = false;
          } else if ("--jar" .Equals (arg, StringComparison.OrdinalIgnoreCase)) {
            setPBM = true;
          } else if ("--filter" .Equals (arg, StringComparison.OrdinalIgnoreCase)) {
            filter = true;
          } else if ((
                  "-?" .Equals (arg)
                  || "/?" .Equals (arg)
                  || "/h" .Equals (arg)
                  || "-h" .Equals (arg))
                  || "--help" .Equals (arg, StringComparison.OrdinalIgnoreCase)) {
            string[] help = {
                                "Polarbar Mailer launcher. With no options, runs Polarbar Mailer.", "",
                                "Launcher options (not case sensitive) alter or override behaviour:",
                                " --Install - perform initial setup of Polarbar Mailer. May require -FX option",
                                " --UnInstall - undo setup of Polarbar Mailer",
                                " --HideIcons - remove Start Menu and Desktop icons if present",
                                " --ShowIcons - replace Start Menu icon. May require -FX option",
                                " --Help, -h, /h, -? or /? - you already know what these do",
                                " (Polarbar Mailer is not run when preceding options are used.)",
                                " -FX path - specifies location of JavaFX if not using JAVAFX_HOME or",
                                "  Java 8. Use -FX * for Java 8, -FX ? to attempt search for OpenJFX",
                                "  (searching is slow and may find the wrong OpenJFX.)",
                                " --EnableUpdate - set PBM_UPDATE_ENABLE=OK (default unless PBM_UPDATE_ENABLE=NO)",
                                " --NoUpdates - don't set PBM_UPDATE_ENABLE=OK (default if PBM_UPDATE_ENABLE=NO)",
                                "",
                                "Any other parameters are passed to Polarbar Mailer (e.g. -d)"
                                };
            if (v.nonGUI) {
              Console.WriteLine (String.Join ("\n", help));
            } else {
              MessageBox.Show (String.Join ("\n", help), boxHead, MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            Pause (pauseExit);
            return 0;
          } else {
            // add this argument to string passed through to app
            // if the current argument contains a space add it quoted
            pbmargs += " " + quoteArgument (arg);
          }
        }
        if (v.nonGUI) Console.WriteLine ("arguments: " + commandLineArgs () + "\npbmargs  : " + pbmargs);
      }

      if (!hideicons && !doUnInstall) {
        // ' Find the JRE
        // ' Check PATH for a piece of Java (java or javaw)
        found = Win32.findOnPath ("java.exe", out java);

        if (!found) { // ' No ...
                // ' Check JAVA_HOME directory
          string jhome = Environment.GetEnvironmentVariable ("JAVA_HOME", EnvironmentVariableTarget.Process);
          if (null != jhome) {
            java = jhome + Path.DirectorySeparatorChar + "bin" + Path.DirectorySeparatorChar + "java.exe";
            found = File.Exists (java);
          }
        }

        if (!found) { // ' There is no Java
          if (v.nonGUI) {
            Console.WriteLine ("Unable to find java.exe using PATH or JAVA_HOME");
          } else {
            MessageBox.Show ("Unable to find java.exe using PATH or JAVA_HOME", errHead, MessageBoxButtons.OK, MessageBoxIcon.Error);
          }
          Pause (pauseExit);
          return 4;
        }
        {
          if (v.nonGUI) System.Console.WriteLine ("Found " + java);

          // ' we can test the need for JavaFX, if Java runtime is Java 8 then skip
          if ("" == v.fx) {
            // The version is probed only when no -FX was given. An explicit -FX always wins over
            // detection.
            string versioning = RunCapture (java);
            // The runtime writes -fullversion to stderr. A "1.8.0_" build is taken as Java 8 with
            // JavaFX bundled, and is then treated like -FX *.
            if (versioning.Contains ("1.8.0_")) {
              v.needFX = false;
              v.fx = "*";
            }
          }

          // From here on, java holds the bin directory. The executable name is added again only
          // when the app is launched.
          java = Path.GetDirectoryName (java); // ' drop 'java[w].exe' leaving bin directory

          if (!showicons && !reInstall) {
            // ' Find the Java app we're launching
            // ' Currently check for and expect to use JAR in same directory
            jar = Directory.GetCurrentDirectory () + Path.DirectorySeparatorChar + POLARBAR + ".jar";
            found = File.Exists (jar);

            if (!found) {
              jar = v.p_workdir + Path.DirectorySeparatorChar + POLARBAR + ".jar";
              found = File.Exists (jar);

              if (!found) {
                if (v.nonGUI) {
                  System.Console.WriteLine ("Unable to find " + jar);
                } else {
                  MessageBox.Show ("Unable to find " + jar, errHead, MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
                Pause (pauseExit);
                return 4;
              }
            }

            if (v.nonGUI) System.Console.WriteLine ("Found " + jar);
          }

          // ' Check for JavaFX
          if (("?" != v.fx)
                  && ("*" != v.fx)
                  && v.needFX) {
            v.f_dir = Environment.GetEnvironmentVariable ("JAVAFX_HOME", EnvironmentVariableTarget.Process);
            if ("" != v.fx) {
              v.f_dir = v.fx;
              found = File.Exists (v.f_dir + Path.DirectorySeparatorChar + checkFXJar);
            } else if (v.f_dir != null) {
              v.f_dir = v.f_dir + Path.DirectorySeparatorChar + "lib";
              found = File.Exists (v.f_dir + Path.DirectorySeparatorChar + checkFXJar);
            } else
              found = false;

            if (!found) {
              if (v.nonGUI) {
                System.Console.WriteLine ("Unable to find JavaFX. Set/check JAVAFX_HOME or use -FX option");
              } else {
                MessageBox.Show ("Unable to find JavaFX. Set/check JAVAFX_HOME or use -FX option", errHead, MessageBoxButtons.OK, MessageBoxIcon.Error);
              }

              Pause (pauseExit);
              return 4;
            }

            if (v.nonGUI) System.Console.WriteLine ("Found " + v.f_dir + Path.DirectorySeparatorChar + checkFXJar);
          }
        }
      }


      // Any registry or shortcut action needs administrator rights. The launcher reruns itself
      // through the UAC "runas" verb with the same arguments, and this copy only relays the exit
      // code.
      if ((hideicons || showicons || doInstall || reInstall || doUnInstall)
              && !elevated) {
        // ' rerun with elevated token if required
        if (v.nonGUI) System.Console.WriteLine ("In order to perform the selected action, this program needs to run elevated. It will now restart.");
        string noFXoption = "";
        // Java 8 detection is carried to the elevated copy as -FX *, so the stored commands and
        // shortcut record it too.
        if (("*" == v.fx) && !v.needFX)
          noFXoption = " -FX * ";
        System.Diagnostics.ProcessStartInfo startInfo = new System.Diagnostics.ProcessStartInfo (v.p_exe, "--poeireang " // fake out .NET
                + noFXoption + commandLineArgs ());
        startInfo.Verb = "runas";
        int ex = 0;
        try {
          Process proc = Process.Start (startInfo);
          int timeInterval = 1000;
          // Waits 1 s with message boxes or 60 s on a console. If the elevated copy is still
          // running then, ex stays 0 and 0 is returned.
          if (v.nonGUI) timeInterval = 60000;
          if (proc.WaitForExit (timeInterval)) ex = proc.ExitCode;
          if (ex != 0) {
            if (v.nonGUI) {
              Console.WriteLine ("An error occurred, exit code: " + ex);
            } else {
              MessageBox.Show ("An error occurred, exit code: " + ex, errHead, MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            Pause (pauseExit);
          }
        }
        catch {
        }
        return ex;
      } else if ((!hideicons && !showicons && !doInstall && !reInstall && !doUnInstall)
                  && elevated) {
        // ' or not if we're running as Adminiszatringer
        if (v.nonGUI) {
          System.Console.WriteLine ("This program is running elevated. For this action, it should not.");
        } else {
          MessageBox.Show ("This program is running elevated. For this action, it should not.", errHead, MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
        Pause (pauseExit);
        return 8;
      } else {
        // ' prepare to run java app nonelevated
        if (!hideicons && !doUnInstall) {
          // The search runs only with -FX ?, while JavaFX is still needed and no directory has
          // been chosen. The -FX ? path skipped the check above, so f_dir is still empty here.
          if (("" == v.f_dir) && v.needFX && searchFX) {

            // ' search for OpenJFX anywhere in and below Java home
            // java = <java home>\bin
            if (v.nonGUI) System.Console.WriteLine ("Searching for JavaFX");
            // bin\.. is the Java home. The whole system drive is searched only when nothing is
            // found below the Java home.
            string[] listing = DirSearch (java + Path.DirectorySeparatorChar + ".." , checkFXJar).ToArray ();
            if (0 == listing.Length) {
              if (v.nonGUI) System.Console.WriteLine ("Full search for JavaFX: this is quite slow");
              string SystemDrive = Environment.GetEnvironmentVariable ("SystemDrive", EnvironmentVariableTarget.Process);
              listing = DirSearch (SystemDrive + Path.DirectorySeparatorChar, checkFXJar).ToArray ();
            } else {
              // Only the first entry is normalised. FX_in_Java makes the stored commands say -FX
              // ?, so later runs search again and don't keep a fixed path.
              listing [0] = Path.GetFullPath (listing [0]); // things underneath java home effective full path names like c:\program files\java\jdk-11\..\.
              v.FX_in_Java = true;
            }

            long best_time = 0;
            string best_fx = "";
            found = false;

            // directories holding the JavaFX jar; the newest one wins
            foreach (string fxp_candidate in listing) {
              var modstamp = File.GetCreationTimeUtc (fxp_candidate);
              if (v.nonGUI) Console.WriteLine (" found " + fxp_candidate + " " + modstamp);
              var binarystamp = modstamp.ToBinary ();
              // All stamps are UTC, so ToBinary keeps them in time order. Starting at 0 means any
              // candidate beats the empty choice, and on equal times the first one wins.
              if (binarystamp > best_time) {
                best_time = binarystamp;
                best_fx = fxp_candidate;
              }
            }
            if (best_fx.Length > 0) {
              if (v.nonGUI) Console.WriteLine (" using " + best_fx);
              v.f_dir = best_fx;
              found = true;
            }

            if (!found) {
              if (v.nonGUI) {
                System.Console.WriteLine ("Unable to find JavaFX");
              } else {
                MessageBox.Show ("Unable to find JavaFX", errHead, MessageBoxButtons.OK, MessageBoxIcon.Error);
              }
              Pause (pauseExit);
              return 4;
            }
            if (v.nonGUI) System.Console.WriteLine ("Found " + v.f_dir + Path.DirectorySeparatorChar + checkFXJar);
          }

          if (!showicons && !reInstall) {
            if (v.nonGUI) {
              // java.exe keeps console output. javaw.exe runs without a console window when there
              // is no console.
              java = java + Path.DirectorySeparatorChar + "java.exe";
            } else {
              java = java + Path.DirectorySeparatorChar + "javaw.exe";
            }
          }
        }
      }
      // When several options are given, only one action runs: hide, then show, then uninstall,
      // then install or reinstall.
      if (hideicons || showicons || reInstall || doUnInstall) {
        if (hideicons) {
          if (v.nonGUI) System.Console.WriteLine ("Handling --hideicons");
          hideIcons (ref v);
        } else if (showicons) {
          if (v.nonGUI) System.Console.WriteLine ("Handling --showicons");
          showIcons (HKCU, ref v);
        } else if (doUnInstall) {
          if (v.nonGUI) System.Console.WriteLine ("Handling --uninstall");
          hideIcons (ref v);
          unSetupRegistry (ref v);
          Win32.broadcastSettingChanged ();
        } else {
          if (v.nonGUI) System.Console.WriteLine ("Handling --[re]install");
          // Install first removes earlier icons and registrations, including older prog IDs.
          // Repeated installs therefore start from a clean state and pick up the current JavaFX
          // options.
          hideIcons (ref v);      // ' remove any icons we may have created
          unSetupRegistry (ref v);     // ' remove any registry we may have created */
          setupRegistry (ref v);     // ' Create the registry entries
          // ' Always create icon under HKCU, other than initial setup which may use HKLM
          showIcons (HKCU, ref v);
          if (v.nonGUI) System.Console.WriteLine ("Broadcasting");
          Win32.broadcastSettingChanged ();
          if (doInstall) {
            Process p = new Process ();
            // since we did instant update, might need some time/sleep to let the OS catch up 
            System.Threading.Thread.Sleep (250);
            if (v.nonGUI) System.Console.WriteLine ("Starting Windows Default Programs selection");
            string settingsPage = "pageFileAssoc";
            bool selectDefault = false;
            // Windows 10 uses the Default apps page, where Email is chosen. Older versions use the
            // per-protocol association page.
            if (isWindows10 ()) {
              settingsPage = "pageDefaultProgram";
              var doit = MessageBox.Show ("Do you wish to select Polarbar Mailer as your default Email app?\n"
                  + "\n"
                  + "If so, the Windows Default apps selection window will open. Select Polarbar Mailer Launcher for Email.\n"
                  + "\n"
                  + "(E-mail links on web pages are processed by the default Email app.)"
                  , boxHead, MessageBoxButtons.YesNo, MessageBoxIcon.Question);
              selectDefault = (DialogResult.Yes == doit);
            } else {
              var doit = MessageBox.Show ("Do you wish to select Polarbar Mailer as your default mailto handler?\n"
                  + "\n"
                  + "If so, the Windows Default Programs selection window will open.\n"
                  + "Then scroll down to MAILTO (near the bottom) & select Polarbar.\n"
                  + "\n"
                  + "(E-mail links on web pages are processed by the default mailto handler.)"
                  , boxHead, MessageBoxButtons.YesNo, MessageBoxIcon.Question);
              selectDefault = (DialogResult.Yes == doit);
            }
            if (selectDefault) {
              p.StartInfo.FileName = "control.exe";
              p.StartInfo.Arguments = "/name Microsoft.DefaultPrograms /page " + settingsPage;
              p.Start ();
              p.WaitForExit ();
            }
          }
        }
        return 0;
      } else {
        // --filter reduces a mailto link to its address and subject. Every other non-option
        // argument is kept. cc, bcc and body parts are dropped.
        if (filter) {
          if (pbmargs.IndexOf ("mailto:") != -1) {
            if (v.nonGUI) System.Console.WriteLine ("Sanitizing mailto:" + pbmargs);
            // pbmargs is intentionally prefixed by a space
            int mailto_start = pbmargs.IndexOf ("mailto:");
            // quoteArgument put a mailto holding ? or & in quotes: that pair of quotes is dropped
            bool quoted = '"' == pbmargs [mailto_start - 1];
            string prefix_args = pbmargs.Substring (0, quoted ? mailto_start - 1 : mailto_start);
            string rest_of_args = pbmargs.Substring (mailto_start);
            if (quoted) rest_of_args = rest_of_args.Remove (rest_of_args.IndexOf ('"'), 1);
            string[] rest_parts = rest_of_args.Split (new char [] { ' ', '&', '?' });
            string sanitized_mailto = "";
            string sanitized_topic = "";
            string sanitized_rest = "";
            foreach (string part in rest_parts) {
              if (part.IndexOf ("mailto:") == 0)
                sanitized_mailto = part;
              else if (part.IndexOf ("subject=") == 0)
                sanitized_topic = part;
              else if (part.IndexOf ("cc=") == 0) {
                // discard
              } else if (part.IndexOf ("bcc=") == 0) {
                // discard
              } else if (part.IndexOf ("body=") == 0) {
                // discard
              } else
                sanitized_rest += (" " + part);
            }
            if (sanitized_topic.Length > 0)
              sanitized_topic = "?" + sanitized_topic;
            // The pieces are joined with spaces, some of them empty. Runs of whitespace are then
            // collapsed and trimmed.
            pbmargs = Regex.Replace (prefix_args + " " + sanitized_mailto + sanitized_topic + " " + sanitized_rest , "\\s{2,}", " ").Trim ();
            if (v.nonGUI) System.Console.WriteLine ("Sanitized mailto: " + pbmargs);
          }
        }

        ProcessStartInfo startInfo;
        startInfo = new ProcessStartInfo ();
        // The path is not quoted: .NET quotes a FileName itself when the Java home contains spaces,
        // for example under Program Files.
        startInfo.FileName = java;
        // The jar is passed below by bare name, so the working directory must be the directory
        // where the jar was found.
        startInfo.WorkingDirectory = Path.GetDirectoryName (Path.GetFullPath (jar)); // start Java app at jar's dir 
          string fxarg = "";
        // All modules found in the JavaFX directory are put on the module path. Java 9+ runtimes
        // need this because they don't ship JavaFX.
        if (v.needFX)
          fxarg = "--module-path \"" + v.f_dir + "\" --add-modules=ALL-MODULE-PATH ";
        startInfo.Arguments = fxarg + "-jar " + POLARBAR + ".jar " + pbmargs; // pass any additional args given in JAR
          startInfo.WindowStyle = ProcessWindowStyle.Normal;
        if (v.nonGUI)
          startInfo.CreateNoWindow = false;
        else
          startInfo.CreateNoWindow = true;
        // UseShellExecute must be false, or EnvironmentVariables is not applied to the child.
        startInfo.UseShellExecute = false;
        if (updates) {
          if (v.nonGUI) System.Console.WriteLine ("Enabling updates");
          startInfo.EnvironmentVariables ["PBM_UPDATE_ENABLE"] = "OK";
        }

        int exCode = 0;
        Process new_p = new Process ();
        if (v.nonGUI) {
          System.Console.WriteLine ("Running: " + startInfo.FileName);
          System.Console.WriteLine ("Passing argstring: " + startInfo.Arguments);
          System.Console.WriteLine ("Current directory: " + Directory.GetCurrentDirectory ());
          System.Console.WriteLine ("Working directory: " + v.p_workdir);
          System.Console.WriteLine ("Process directory: " + startInfo.WorkingDirectory);
        }
        new_p = Process.Start (startInfo);
        // Waits about 3 s with message boxes or 60 s on a console, and a key press ends the wait
        // on a console. If Java is still running afterwards, the launcher returns 0 and leaves it
        // running. Only an early nonzero exit is reported.
        int waiting = 3;
        int interval = 999;
        if (v.nonGUI) waiting = 60;
        for (int i = 1; i <= waiting; i++) {
          System.Threading.Thread.Sleep (interval);
          if (new_p.HasExited) {
            exCode = new_p.ExitCode;
            if (v.nonGUI) Console.WriteLine ();
            break;
          } else {
            if (v.nonGUI) {
              if (!System.Console.IsInputRedirected && System.Console.KeyAvailable) {
                System.Console.ReadKey (true);
                break;
              }
            }
          }
        }
        if (v.nonGUI && 0 == interval) Console.WriteLine ();

        if (exCode != 0) {
          if (v.nonGUI) {
            Console.WriteLine ("An error occurred, exit code: " + exCode);
          } else {
            MessageBox.Show ("An error occurred, exit code: " + exCode, errHead, MessageBoxButtons.OK, MessageBoxIcon.Error);
          }
        }

        return exCode;
      }
    }

    // quote one argument for a Windows command line, escaping embedded quotes and backslashes
    private static string quoteArgument (string arg) {
      // Arguments without a space, tab, '?', '&' or '"' pass through untouched. Anything else is
      // wrapped in quotes, so a mailto link with '?' or '&' reaches Java as one argument. For
      // example, say "hi" becomes "say \"hi\"".
      if (-1 == arg.IndexOfAny (new char [] { ' ', '\t', '?', '&', '"' }))
        return arg;
      StringBuilder sb = new StringBuilder ("\"");
      int backslashes = 0;
      foreach (char c in arg) {
        if (c == '\\') {
          backslashes++;
          continue;
        }
        // Backslashes count only when they come right before a quote. Before a literal quote each
        // one is doubled and one more escapes the quote, so a\" becomes a\\\". Before any other
        // character they are copied as they are.
        if (c == '"')
          sb.Append ('\\', backslashes * 2 + 1);
        else
          sb.Append ('\\', backslashes);
        backslashes = 0;
        sb.Append (c);
      }
      // Trailing backslashes are doubled so they don't escape the closing quote. For example,
      // "C:\my dir\" becomes "C:\my dir\\".
      sb.Append ('\\', backslashes * 2);
      sb.Append ('"');
      return sb.ToString ();
    }

    internal static void Pause (bool needed) {
      if (!needed) return;

      Console.Write ("Press any key to continue...");
      Console.ReadKey (false);
      Console.WriteLine ();
    }

    // ' craft argument for later restart
    internal static string commandLineArgs () {
      string joinedString;
      // ' can't figure out how to skip first argument
      joinedString = System.Environment.CommandLine;
      string prefix = System.Environment.GetCommandLineArgs () [0];
      // ' replace prefix occurence in string so it doesn't appear at ARGV[0]
      joinedString = joinedString.Remove (joinedString.IndexOf (prefix), prefix.Length);
      // strip leading blanks and leading double quote
      return joinedString.TrimStart (new char [] { '"', ' ' });
    }

    // ' Recursively collapsing, following folders, with logic to ignore ACL issues
    // ' ACL related problem: UnauthorizedAccessException -> skip to allow code to continue when hitting missing ACLs
    internal static List<string> DirSearch (string path, string lookFor) {
      List<string> found = new List<string> ();

      // avoid "C:\Windows\AppPatch\<odd device id names>\en-us"
      string SysRoot = Environment.GetFolderPath (Environment.SpecialFolder.Windows);
      // The Windows directory is skipped as a whole during the full-drive search.
      if (SysRoot.Equals (path, StringComparison.OrdinalIgnoreCase)) return found;

      // ' Check whether our directory is an file-system->mounted junction
      FileAttributes attributes;
      try {
        attributes = File.GetAttributes (path);
      }
      catch (IOException) {
        // ' vanished during the search, or a path too long: nothing to search there
        return found;
      }
      if (!((attributes & FileAttributes.ReparsePoint)
              == FileAttributes.ReparsePoint)) {
        string[] folders = ListDirectories (path);
        if (folders != null) {
          foreach (var onePath in folders) {
            if (File.Exists (onePath + Path.DirectorySeparatorChar + lookFor))
              found.Add (onePath);
            // The search recurses into every subdirectory, so one call can return several
            // candidate directories.
            found.AddRange (DirSearch (onePath, lookFor));
          }
        }
      }
      return found;
    }

    // ' assure each directory action is UnauthorizedAccessException safe
    internal static string[] ListDirectories (string onePath) {
      // Returns null when listing the directory is denied or fails, for example when it vanished
      // or its path is too long. The caller then treats that branch as empty and moves on.
      string[] folders = null;

      try {
        folders = Directory.GetDirectories (onePath);
      }
      catch (UnauthorizedAccessException) {
        // ' This may be Junctions with ACL problems
      }
      catch (IOException) {
        // ' PathTooLongException, or DirectoryNotFoundException for a directory that vanished
      }
      return folders;
    }

    // ' setup function implementations:

    // ' init registry with any missing values
    private static void setupRegistry (ref Settings u) {
      if (u.nonGUI) System.Console.WriteLine (" setupRegistry()");

      // ' force the commandline update save
      string install_key = HKLM; // "HKEY_LOCAL_MACHINE";
      string w;
      // The JavaFX choice is added to every stored command. Runs started later from mailto links,
      // Default apps or the shortcut then find JavaFX the same way without arguments.
      if (u.needFX) {
        if (u.FX_in_Java)
          w = " -FX ?";
        else
          w = " -FX \"" + u.f_dir + "\"";
      } else if ("*" .Equals (u.fx))
        w = " -FX *";
      else
        w = "";
      u.p_showcmd      = u.p_showcmd + w;
      // %1 is replaced by the shell with the mailto URL. It is quoted because the URL may contain
      // spaces or '&'.
      u.p_mailtocmd    = u.p_mailtocmd   + w + " -mailto \"%1\"";
      u.p_reinstallcmd = u.p_reinstallcmd   + w;

      // ' key for mailto: and FileType: assocciations
      Registry.SetValue (HKCR + "\\" + p_progid
          + "\\shell\\open\\command", "",
          u.p_mailtocmd, Microsoft.Win32.RegistryValueKind.String);
      Registry.SetValue (HKCR + "\\" + p_progid, "", p_URL_name, RegistryValueKind.String);
      // EditFlags 2 is the same flag value that is written under Protocols\mailto below.
      Registry.SetValue (HKCR + "\\" + p_progid, "EditFlags", 0x02, Microsoft.Win32.RegistryValueKind.DWord);
      Registry.SetValue (HKCR + "\\" + p_progid, "FriendlyTypeName", p_URL_name, RegistryValueKind.String); // FriendlyTypeName for mailto:
      Registry.SetValue (HKCR + "\\" + p_progid
          + "\\DefaultIcon", "", u.p_icon, RegistryValueKind.String);

      Registry.SetValue (install_key + "\\" + p_mailclient_key, "", p_canonical, RegistryValueKind.String);
      Registry.SetValue (install_key + "\\" + p_mailclient_key + "\\DefaultIcon", "", u.p_icon, RegistryValueKind.String);
      Registry.SetValue (install_key + "\\" + p_mailclient_key + "\\InstallInfo", "HideIconsCommand", u.p_hidecmd, RegistryValueKind.String);
      Registry.SetValue (install_key + "\\" + p_mailclient_key + "\\InstallInfo", "ShowIconsCommand", u.p_showcmd, RegistryValueKind.String);
      Registry.SetValue (install_key + "\\" + p_mailclient_key + "\\InstallInfo", "ReinstallCommand", u.p_reinstallcmd, RegistryValueKind.String);
      // IconsVisible starts at 0 here. showIcons sets it to 1 after it has made the shortcut.
      Registry.SetValue (install_key + "\\" + p_mailclient_key + "\\InstallInfo", "IconsVisible", 0, Microsoft.Win32.RegistryValueKind.DWord);
      Registry.SetValue (install_key + "\\" + p_mailclient_key + "\\shell\\open\\command", "",
          u.p_mailtocmd, RegistryValueKind.String);
      Registry.SetValue (install_key + "\\" + p_mailclient_key + "\\Protocols\\mailto", "",
          p_URL_name, RegistryValueKind.String);
      Registry.SetValue (install_key + "\\" + p_mailclient_key + "\\Protocols\\mailto", "EditFlags", 2, RegistryValueKind.DWord); // EditFlags value type: REG_DWORD 0x00000002 (2)
      Registry.SetValue (install_key + "\\" + p_mailclient_key + "\\Protocols\\mailto", "FriendlyTypeName",
          p_URL_name, RegistryValueKind.String);
      Registry.SetValue (install_key + "\\" + p_mailclient_key + "\\Protocols\\mailto", "URL Protocol", "", RegistryValueKind.String);
      Registry.SetValue (install_key + "\\" + p_mailclient_key + "\\Protocols\\mailto\\DefaultIcon", "",
          u.p_icon, RegistryValueKind.String);
      Registry.SetValue (install_key + "\\" + p_mailclient_key + "\\Protocols\\mailto\\shell\\open\\command", "",
          u.p_mailtocmd, RegistryValueKind.String);

      Registry.SetValue (install_key + "\\" + p_capabilitypath_key, "ApplicationDescription", p_description, RegistryValueKind.String);
      Registry.SetValue (install_key + "\\" + p_capabilitypath_key, "ApplicationIcon", u.p_icon, RegistryValueKind.String);
      Registry.SetValue (install_key + "\\" + p_capabilitypath_key, "ApplicationName", p_canonical, RegistryValueKind.String);

      // The empty keys are created directly under LocalMachine, which is the same hive as
      // install_key.
      Microsoft.Win32.Registry.LocalMachine
          .CreateSubKey (p_capabilitypath_key + "\\FileAssociations").Close ();
      Microsoft.Win32.Registry.LocalMachine.CreateSubKey (p_capabilitypath_key + "\\StartMenu").Close ();

      Registry.SetValue (install_key + "\\" + p_capabilitypath_key + "\\URLAssociations", "mailto", p_progid, RegistryValueKind.String);
      // RegisteredApplications points at the Capabilities key. This entry is what lists the client
      // in Default apps.
      Registry.SetValue (install_key + "\\SOFTWARE\\RegisteredApplications", p_canonical, p_capabilitypath_key, RegistryValueKind.String);
    }

    // ' wipe out any previous registrations of file associations
    private static void unSetupRegistry (ref Settings u) {
      if (u.nonGUI) System.Console.WriteLine (" unSetupRegistry()");

      string p_orig = "Polarbar";

      // These blocks remove registrations made under older prog IDs, and run only for IDs that
      // differ from the current one. Missing keys or values are a no-op.
      if (p_orig != p_progid) {
        deleteValue (Registry.CurrentUser, @"SOFTWARE\RegisteredApplications", p_orig);
        deleteValue (Registry.LocalMachine, @"SOFTWARE\RegisteredApplications", p_orig);
        Registry.CurrentUser.DeleteSubKeyTree (@"SOFTWARE\Clients\Mail\" + p_orig, false);
        Registry.LocalMachine.DeleteSubKeyTree (@"SOFTWARE\Clients\Mail\" + p_orig, false);
        Registry.ClassesRoot.DeleteSubKeyTree (p_orig, false);
        deleteValue (Registry.CurrentUser, @"Software\Microsoft\Windows\CurrentVersion\ApplicationAssociationToasts", p_orig);
        deleteValue (Registry.CurrentUser, @"Software\Microsoft\Windows\Roaming\OpenWith\UrlAssociations\mailto", p_orig);
        deleteValue (Registry.CurrentUser, @"Software\Microsoft\Windows\Shell\Associations\UrlAssociations\mailto", p_orig);
      }
      p_orig = "Polarbar.mailto";
      if (p_orig != p_progid) {
        deleteValue (Registry.CurrentUser, @"SOFTWARE\RegisteredApplications", p_orig);
        deleteValue (Registry.LocalMachine, @"SOFTWARE\RegisteredApplications", p_orig);
        Registry.CurrentUser.DeleteSubKeyTree (@"SOFTWARE\Clients\Mail\" + p_orig, false);
        Registry.LocalMachine.DeleteSubKeyTree (@"SOFTWARE\Clients\Mail\" + p_orig, false);
        Registry.ClassesRoot.DeleteSubKeyTree (p_orig, false);
        deleteValue (Registry.CurrentUser, @"Software\Microsoft\Windows\CurrentVersion\ApplicationAssociationToasts", p_orig);
        deleteValue (Registry.CurrentUser, @"Software\Microsoft\Windows\Roaming\OpenWith\UrlAssociations\mailto", p_orig);
        deleteValue (Registry.CurrentUser, @"Software\Microsoft\Windows\Shell\Associations\UrlAssociations\mailto", p_orig);
      }

      // ' remove obsolete capability key
      Microsoft.Win32.RegistryKey key;
      key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey (@"SOFTWARE\RegisteredApplications", true);
      if (key != null) {
        key.DeleteValue (p_canonical, false);
        key.Close ();
      }
      key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey (@"SOFTWARE\RegisteredApplications", true);
      if (key != null) {
        key.DeleteValue (p_canonical, false);
        key.Close ();
      }

      // ' dump the main key tied to default mailer indicator
      Microsoft.Win32.Registry.CurrentUser.DeleteSubKeyTree (p_mailclient_key, false);
      Microsoft.Win32.Registry.LocalMachine.DeleteSubKeyTree (p_mailclient_key, false);

      // ' dump the FileType Description key
      Registry.ClassesRoot.DeleteSubKeyTree (p_progid, false);

      // Per-user association choices and prompt states for the current prog ID are removed, so
      // Windows stops using them after uninstall.
      deleteValue (Registry.CurrentUser, @"Software\Microsoft\Windows\CurrentVersion\ApplicationAssociationToasts", p_progid);
      deleteValue (Registry.CurrentUser, @"Software\Microsoft\Windows\Roaming\OpenWith\UrlAssociations\mailto", p_progid);
      deleteValue (Registry.CurrentUser, @"Software\Microsoft\Windows\Shell\Associations\UrlAssociations\mailto", p_progid);
    }

    // ' delete one value of a key below root; a missing key or value is a no-op
    internal static void deleteValue (RegistryKey root, string key, string name) {
      RegistryKey k = root.OpenSubKey (key, true);
      if (k != null) {
        k.DeleteValue (name, false);
        k.Close ();
      }
    }

    // ' create the Start Menu icon
    private static void showIcons (string install_key, ref Settings u) {
      if (u.nonGUI) System.Console.WriteLine (" showIcons()");

      string shortcutName = p_canonical;         // ' Start-menu label
      string shortcutIcon = u.p_exe;     // ' icon taken from the EXE itself

      // ' pass the JavaFX location on to the launcher
      string args = "";
      if (u.needFX) {
        if (u.FX_in_Java)
          args = "-FX ?";
        else
          args = "-FX \"" + u.f_dir + "\"";
      } else if ("*" .Equals (u.fx))
        args = "-FX *";

      // The shortcut is made only when the Start Menu path is known. Otherwise IconsVisible is
      // left unchanged.
      bool found = ProgramsDir (out string menuDir);
      if (found) {
        string programsPath = menuDir + Path.DirectorySeparatorChar + "Programs";
        // The shortcut carries the same -FX argument as the stored commands.
        makeShortcut (shortcutName, programsPath, u.p_exe, args, shortcutIcon, p_description, u.p_workdir);
      } else
        return;

      // showIcons is always called with HKCU, so this sets IconsVisible under the current user and
      // not under the HKLM key that setupRegistry wrote.
      Registry.SetValue (install_key + "\\" + p_mailclient_key + "\\InstallInfo", "IconsVisible", 1, Microsoft.Win32.RegistryValueKind.DWord);
    }

    // ' remove the links and label in StartMenu\Programs and on the Desktop
    private static void hideIcons (ref Settings u) {
      if (u.nonGUI) System.Console.WriteLine (" hideIcons()");
      bool found;

      found = DesktopDir (out string desktopDir);
      if (found) {
        // Desktop shortcuts are never created, but one is removed if it is there.
        string lnk = desktopDir + Path.DirectorySeparatorChar + p_canonical + ".lnk";
        if (File.Exists (lnk)) File.Delete (lnk);
      }

      found = ProgramsDir (out string menuDir);
      if (found) {
        string linkDir = menuDir + Path.DirectorySeparatorChar + "Programs";
        string lnk = linkDir + Path.DirectorySeparatorChar + p_canonical + ".lnk";
        if (File.Exists (lnk)) File.Delete (lnk);
        // Also removes a shortcut placed directly in the Start Menu and not in Programs.
        lnk = menuDir + Path.DirectorySeparatorChar + p_canonical + ".lnk";
        if (File.Exists (lnk)) File.Delete (lnk);
      }

      object IconsVisible;

      // The default of 2 applies when the value is missing, and null when the key is missing. A
      // present value is cast to int, so it must be a DWORD.
      IconsVisible = Registry.GetValue (HKLM + "\\" + p_mailclient_key + "\\InstallInfo", "IconsVisible", 2);
      if (IconsVisible != null) if (0 != (int)IconsVisible) {
          Registry.SetValue (HKLM + "\\" + p_mailclient_key + "\\InstallInfo", "IconsVisible", 0, Microsoft.Win32.RegistryValueKind.DWord);
        }
      IconsVisible = Registry.GetValue (HKCU + "\\" + p_mailclient_key + "\\InstallInfo", "IconsVisible", 2);
      if (IconsVisible != null) if (0 != (int)IconsVisible) {
          Registry.SetValue (HKCU + "\\" + p_mailclient_key + "\\InstallInfo", "IconsVisible", 0, Microsoft.Win32.RegistryValueKind.DWord);
        }
    }

    // create a from-scratch shortcut label, mapped to an icon, and a cmd line with options
    internal static void makeShortcut (string shortcutName,
       string shortcutPath,
       string targetFileLocation,
       string targetArguments,
       string icon, string description, string workdir) {
      string shortcutLocation = Path.Combine (shortcutPath, shortcutName + ".lnk");

      // Assemble COM dir
      Type t = Marshal.GetTypeFromCLSID (new Guid ("72C24DD5-D70A-438B-8A42-98424B88AFB8"));
      // Creates the class that is cast to WshShell here, through COM, without a compile-time
      // reference to the COM class.
      IWshRuntimeLibrary.WshShell shell = (IWshRuntimeLibrary.WshShell)Activator.CreateInstance (t);
      // CreateShortcut overwrites an existing .lnk at this path when Save is called.
      IWshRuntimeLibrary.IWshShortcut shortcut = (IWshRuntimeLibrary.IWshShortcut)shell.CreateShortcut (shortcutLocation);

      shortcut.TargetPath = targetFileLocation;
      shortcut.Arguments = targetArguments;
      shortcut.IconLocation = icon;
      shortcut.Description = description;
      shortcut.WorkingDirectory = workdir;
      shortcut.Save ();
    }

    internal static bool DesktopDir (out string desktopDir) {
      desktopDir = Environment.GetFolderPath (Environment.SpecialFolder.DesktopDirectory);
      // GetFolderPath returns an empty string when the folder is not available. Empty means "not
      // found".
      return "" != desktopDir;
    }

    internal static bool ProgramsDir (out string startMenu) {
      startMenu = Environment.GetFolderPath (Environment.SpecialFolder.StartMenu);
      return "" != startMenu;
    }

    internal static bool isElevated () {
      // https://msdn.microsoft.com/en-us/library/system.security.principal.windowsprincipal.aspx
      System.Security.Principal.WindowsIdentity currentUser = System.Security.Principal.WindowsIdentity.GetCurrent ();
      bool isRunasAdmin = new System.Security.Principal.WindowsPrincipal (currentUser).IsInRole (
          System.Security.Principal.WindowsBuiltInRole.Administrator);
      return isRunasAdmin;
    }

    internal static string RunCapture (string path) {
      // The output is read to the end before waiting. Waiting first could block if the child fills
      // the stderr pipe.
      ProcessStartInfo startInfo = new ProcessStartInfo(path, "-fullversion");
      startInfo.CreateNoWindow = true;
      startInfo.UseShellExecute = false;
      startInfo.RedirectStandardError = true;
      Process jre = Process.Start(startInfo);
      string versioning = jre.StandardError.ReadToEnd();
      jre.WaitForExit();
      return versioning;
    }

    internal static bool isWindows10 () {
      string productName = (string) Microsoft.Win32.Registry.GetValue (HKLM + "\\SOFTWARE\\Microsoft\\Windows NT\\CurrentVersion", "ProductName", null);
      return productName.StartsWith ("Windows 10");
    }
  }
}
