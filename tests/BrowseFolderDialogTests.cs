/*
 * Integration tests run Example.exe under mono as a child process, write scripted lines to its
 * standard input, and check its combined output and exit code. Each test instance gets a fresh
 * temporary tree holding R/a, R/b and outside, which Dispose deletes recursively. Run's extra
 * arguments become the example's Root and InitialFolderName.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace Galretor.Utils.Tests
{
	// Each test starts the example with the shell's stand-in, as a user would, and types its lines.
	public class BrowseFolderDialogTests : IDisposable
	{
		/// <summary>
		/// xUnit makes a new instance per test, so each test gets its own random tree.
		/// </summary>
		private readonly string m_strRoot = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());

		public BrowseFolderDialogTests()
		{
			Directory.CreateDirectory(Path.Combine(m_strRoot, "R", "a"));
			Directory.CreateDirectory(Path.Combine(m_strRoot, "R", "b"));
			Directory.CreateDirectory(Path.Combine(m_strRoot, "outside"));
		}

		public void Dispose()
		{
			Directory.Delete(m_strRoot, true);
		}

		private string P(string name)
		{
			return Path.Combine(m_strRoot, name);
		}

		private string Run(string input, int exitCode, params string[] args)
		{
			string arguments = "\"" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Example.exe") + "\"";
			// Quoting keeps a temporary path that contains spaces as one argument.
			foreach(string arg in args) arguments += " \"" + arg + "\"";
			ProcessStartInfo info = new ProcessStartInfo("mono", arguments);
			info.UseShellExecute = false;
			info.RedirectStandardInput = info.RedirectStandardOutput = info.RedirectStandardError = true;
			// ChoosesTypedFolderOrCancels relies on this when it types b and expects R/b.
			info.WorkingDirectory = P("R");
			using(Process process = Process.Start(info))
			{
				process.StandardInput.Write(input);
				// Closing the stream ends the input, so an empty string leads to Cancelled.
				process.StandardInput.Close();
				// Standard error is appended after standard output, so exception text comes last.
				string output = process.StandardOutput.ReadToEnd() + process.StandardError.ReadToEnd();
				process.WaitForExit();
				// The output is the failure message, so a wrong exit code shows what the process
				// printed.
				Assert.True(exitCode == process.ExitCode, output);
				return output;
			}
		}

		[Fact]
		public void ChoosesTypedFolderOrCancels()
		{
			string output = Run("b\n", 0);
			Assert.StartsWith("Choose a folder\n", output);
			Assert.EndsWith("Selected: " + P("R/b") + "\n", output);
			Assert.EndsWith("Cancelled\n", Run("", 0));
		}

		[Fact]
		public void BrowsingStaysUnderRoot()
		{
			string output = Run(P("outside") + "\na\n", 0, P("R"));
			Assert.Contains("Not a folder: " + P("outside") + "\n", output);
			Assert.EndsWith("Selected: " + P("R/a") + "\n", output);
			// A missing root is expected to end the process with exit code 1.
			Assert.Contains("System.IO.FileNotFoundException", Run("", 1, P("R/missing")));
		}

		[Fact]
		public void OpensOnInitialFolder()
		{
			Assert.EndsWith("Selected: " + P("R/a") + "\n", Run("\n", 0, P("R"), P("R/a")));
		}

		[Fact]
		public void StatusLineShowsSelection()
		{
			Assert.Contains("Status: " + P("R/a") + "\nStatus: " + P("R/b") + "\n", Run("b\n", 0, P("R"), P("R/a")));
		}

		[Fact]
		public void InvalidNameIsReportedAndDialogStaysOpen()
		{
			string output = Run("nope\nb\n", 0, P("R"));
			Assert.Contains("Not a folder: nope\n", output);
			Assert.EndsWith("Selected: " + P("R/b") + "\n", output);
		}
	}
}
