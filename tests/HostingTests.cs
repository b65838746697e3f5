/*
 * Checks the service as a process through the shared ServiceHost: its startup banner, refusal of a
 * second copy, the root and fallback replies, and the install hooks run by installutil.
 */
using Xunit;

namespace SARestWebService.Tests
{
	[Collection("service")]
	public class HostingTests
	{
		readonly ServiceHost host;
		public HostingTests(ServiceHost host) { this.host = host; }

		[Fact]
		public void StartsAndListens()
		{
			Assert.Contains("SA Rest Service V2 Listening", host.Output);
		}

		[Fact]
		public void SecondCopyOnTheSamePortFailsToStart()
		{
			// The second copy gets its own lock file, so only the port already held by the first
			// copy can stop it; timeout ends it after 30 seconds if it starts anyway.
			var second = host.Run("timeout", "30 mono-service --debug -l:second.lock SARestWebService.exe");
			// Passing the output as the message shows the service's own error text when the exit
			// code differs.
			Assert.True(second.Item1 == 1, second.Item2);
			Assert.Contains("Falied to start", second.Item2);
		}

		[Fact]
		public void RootAnswersBadRequestWithItsHeader()
		{
			Reply reply = host.Get("/");
			Assert.Equal(400, reply.Status);
			Assert.Equal("Value", reply.Headers["CustomHeader"]);
			Assert.Contains("call Root", reply.Text);
		}

		[Fact]
		public void UnknownUriFallsToTheDefaultOperation()
		{
			Reply reply = host.Get("/no/such/thing");
			Assert.Equal(400, reply.Status);
			Assert.Contains("Call default", reply.Text);
		}

		[Fact]
		public void InstallerRunsForInstallAndUninstall()
		{
			string installutil = "/usr/lib/mono/4.5/installutil.exe";
			var install = host.Run("mono", installutil + " SARestWebService.exe");
			Assert.True(install.Item1 == 0, install.Item2);
			Assert.Contains("OnAfterInstall", install.Item2);
			var uninstall = host.Run("mono", installutil + " /u SARestWebService.exe");
			Assert.True(uninstall.Item1 == 0, uninstall.Item2);
			Assert.Contains("OnAfterUninstall", uninstall.Item2);
		}
	}
}
