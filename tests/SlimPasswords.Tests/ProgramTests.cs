/*
 * Drives Program.Main end to end by putting scripted text on standard input and capturing standard
 * output. Each run returns everything printed and asserts the exit code. A second run on the same
 * file shows what the first one saved.
 */
using System;
using System.IO;
using Xunit;

namespace AlneNex.SlimPasswords.Tests
{
	/// <summary>
	/// Runs Program.Main with the console's input and output redirected.
	/// </summary>
	public class ProgramTests : IDisposable
	{
		public ProgramTests()
		{
			m_file = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".store");
		}

		public void Dispose()
		{
			File.Delete(m_file);
		}

		[Fact]
		public void ItemsAddedOpenedAndSavedAreFoundInTheNextRun()
		{
			// The second add answers nine prompts: Home, Mailbox, bob, an empty email, hunter2,
			// then four empty answers that keep their defaults.
			string first = Run("main\n" +
				"add\nMail\nWork\nann\nann@example.com\ns3cret\nold\nhttps://mail.example.com\nwork mail\ntrue\n" +
				"add\nHome\nMailbox\nbob\n\nhunter2\n\n\n\n\n" +
				"find mail\nopen mailb\nsave\nquit\n", 0);
			Assert.Contains("21\tMail : Work" + Environment.NewLine + "20\tHome : Mailbox" + Environment.NewLine, first);
			Assert.Contains("Password: hunter2", first);

			// Reusing the opened item's last command puts it first.
			string second = Run("main\nfind mail\n", 0);
			Assert.Contains("36\tHome : Mailbox" + Environment.NewLine + "21\tMail : Work" + Environment.NewLine, second);
		}

		[Fact]
		public void AWrongPasswordEndsWithExitCodeOne()
		{
			// This first run writes a store under "main", so the wrong password meets an existing
			// file.
			Run("main\nsave\n", 0);

			string output = Run("wrong\n", 1);
			Assert.Contains("Could not decrypt the password store file. The password is invalid.", output);
		}

		private string Run(string input, int expectedExitCode)
		{
			TextReader oldIn = Console.In;
			TextWriter oldOut = Console.Out;
			StringWriter output = new StringWriter();
			try
			{
				Console.SetIn(new StringReader(input));
				Console.SetOut(output);
				Assert.Equal(expectedExitCode, Program.Main(new string[] { m_file }));
			}
			finally
			{
				// Restoring the console in finally keeps a failed assertion from leaving it
				// redirected for later tests.
				Console.SetIn(oldIn);
				Console.SetOut(oldOut);
			}

			return output.ToString();
		}

		private string m_file;
	}
}
