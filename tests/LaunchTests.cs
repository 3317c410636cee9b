/*
 * Runs the copied start command as an ordinary user through Launcher.RunAsUser and checks the exit
 * code and the lines the started program prints: its arguments, PBM_UPDATE_ENABLE and whether
 * javafx.base loaded. Launcher.JavaHome builds Java homes whose java.exe is a shell script, which
 * lets tests fake a Java 8 version, an early exit, or a home with or without JavaFX below it.
 */
using System.Collections.Generic;
using System.IO;
using Xunit;

namespace PBM.Tests
{
	public class LaunchTests
	{
		[Fact]
		public void LaunchStartsTheJarThroughJavaWithJavaFXAndEveryArgument()
		{
			// "two words" must come back as a single argument line, so the space survives the
			// passing to Java.
			var (code, output) = Launcher.RunAsUser(null, "-d", "two words");

			Assert.Equal(0, code);
			Assert.Contains("argument: -d\n", output);
			Assert.Contains("argument: two words\n", output);
			Assert.Contains("PBM_UPDATE_ENABLE=OK\n", output);
			Assert.Contains("javafx.base loaded: true\n", output);
		}

		[Fact]
		public void LaunchAsRootIsRefused()
		{
			var (code, output) = Launcher.RunAsRoot(null, "-d");

			Assert.Equal(8, code);
			Assert.Contains("This program is running elevated. For this action, it should not.", output);
		}

		[Theory]
		[InlineData("JAVA_HOME", "Unable to find java.exe using PATH or JAVA_HOME")]
		[InlineData("JAVAFX_HOME", "Unable to find JavaFX. Set/check JAVAFX_HOME or use -FX option")]
		[InlineData(null, "Missing.jar")]
		public void LaunchWithoutJavaJavaFXOrJarEndsWithFour(string missingHome, string message)
		{
			var env = new Dictionary<string, string>();
			// With no home removed, the jar name Missing makes the missing jar the failure
			// instead; otherwise the real jar is used so only the removed home can fail.
			if (missingHome != null)
				env[missingHome] = "/nonexistent";

			var (code, output) = Launcher.RunAsUser(env, "--jar", missingHome == null ? "Missing" : "Polarbar");

			Assert.Equal(4, code);
			Assert.Contains(message, output);
			// No argument line means Java never started the program.
			Assert.DoesNotContain("argument:", output);
		}

		[Fact]
		public void Java8StartsWithoutModulePath()
		{
			// The script answers -fullversion with a 1.8 version on standard error and passes
			// every other call to the system Java.
			string home = Launcher.JavaHome("java8",
				"[ \"$1\" = -fullversion ] && { echo 'java full version \"1.8.0_402-b06\"' >&2; exit 0; }\nexec /usr/bin/java \"$@\"");

			var (code, output) = Launcher.RunAsUser(new Dictionary<string, string> { ["JAVA_HOME"] = home, ["JAVAFX_HOME"] = "/nonexistent" });

			Assert.Equal(0, code);
			// The argument string starts with -jar, so no --module-path is added for Java 8 even
			// though JAVAFX_HOME points nowhere.
			Assert.Contains("Passing argstring: -jar Polarbar.jar", output);
			Assert.Contains("javafx.base loaded: false\n", output);
		}

		[Fact]
		public void SearchFindsJavaFXBelowTheJavaHome()
		{
			string home = Launcher.JavaHome("fxjava", "exec /usr/bin/java \"$@\"");
			Directory.CreateDirectory(Path.Combine(home, "lib"));
			// The copy is made readable to all so user 65534 can open it; -FX ? asks for a search.
			File.Copy(Path.Combine(Launcher.Copy.Value, "build", "javafx", "lib", "javafx.base.jar"), Path.Combine(home, "lib", "javafx.base.jar"));
			Launcher.Run("chmod", null, "-R", "a+rX", home);

			var (code, output) = Launcher.RunAsUser(new Dictionary<string, string> { ["JAVA_HOME"] = home }, "-FX", "?");

			Assert.Equal(0, code);
			Assert.Contains("--module-path \"" + Path.Combine(home, "lib") + "\"", output);
			Assert.Contains("javafx.base loaded: true\n", output);
		}

		[Fact]
		public void FullSearchForJavaFXGoesOnPastDirectoriesThatVanish()
		{
			// Nothing below this Java home: the search goes on from the drive's root, "/" here, through /proc.
			string home = Launcher.JavaHome("nofxjava", "exec /usr/bin/java \"$@\"");

			var (code, output) = Launcher.RunAsUser(new Dictionary<string, string> { ["JAVA_HOME"] = home }, "-FX", "?");

			Assert.Equal(0, code);
			Assert.Contains("Full search for JavaFX", output);
			Assert.Contains("javafx.base loaded: true\n", output);
		}

		[Fact]
		public void JarOptionStartsThatJar()
		{
			string build = Path.Combine(Launcher.Copy.Value, "build");
			// Overwrite is allowed because Copy is one folder per test process and may already
			// hold Other.jar.
			File.Copy(Path.Combine(build, "Polarbar.jar"), Path.Combine(build, "Other.jar"), true);
			Launcher.Run("chmod", null, "a+r", Path.Combine(build, "Other.jar"));

			var (code, output) = Launcher.RunAsUser(null, "--jar", "Other");

			Assert.Equal(0, code);
			Assert.Contains("-jar Other.jar", output);
			Assert.Contains("javafx.base loaded: true\n", output);
		}

		[Theory]
		[InlineData(null, "--NoUpdates", "PBM_UPDATE_ENABLE=null\n")]
		[InlineData("NO", "--EnableUpdate", "PBM_UPDATE_ENABLE=OK\n")]
		public void UpdateOptionsSetOrLeavePbmUpdateEnable(string before, string option, string seen)
		{
			// A null value removes the variable from the environment, so --NoUpdates must leave it
			// unset, while --EnableUpdate replaces NO with OK.
			var (code, output) = Launcher.RunAsUser(new Dictionary<string, string> { ["PBM_UPDATE_ENABLE"] = before }, option);

			Assert.Equal(0, code);
			Assert.Contains(seen, output);
		}

		[Fact]
		public void FilterKeepsOnlyAddressAndSubjectOfAMailto()
		{
			var (code, output) = Launcher.RunAsUser(null, "--filter", "-mailto", "mailto:a@b.c?subject=hi&cc=x", "-d");

			Assert.Equal(0, code);
			// The cc part of the mailto is dropped, and the arguments keep their order around it.
			Assert.Contains("argument: -mailto\nargument: mailto:a@b.c?subject=hi\nargument: -d\nPBM_UPDATE_ENABLE", output);
		}

		[Fact]
		public void EarlyJavaExitIsReported()
		{
			// The script exits with 3 straight away, and the launcher must return that same code.
			string home = Launcher.JavaHome("java3", "exit 3");

			var (code, output) = Launcher.RunAsUser(new Dictionary<string, string> { ["JAVA_HOME"] = home });

			Assert.Equal(3, code);
			Assert.Contains("An error occurred, exit code: 3", output);
		}
	}
}
