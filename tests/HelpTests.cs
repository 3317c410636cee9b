/*
 * Checks that --help prints the usage text, including the -FX line, and exits with zero.
 */
using Xunit;

namespace PBM.Tests
{
	public class HelpTests
	{
		[Fact]
		public void HelpPrintsTheOptionsAndExitsZero()
		{
			var (code, output) = Launcher.RunAsRoot(null, "--help");

			Assert.Equal(0, code);
			Assert.Contains("Polarbar Mailer launcher. With no options, runs Polarbar Mailer.", output);
			Assert.Contains(" -FX path - specifies location of JavaFX", output);
		}
	}
}
