// Runs Runtime against the stand-ins in stubs/, laid out in a temporary folder as a game copy.
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Diagnostics;
using Xunit;

namespace PacificCity {
	/// <summary>
	/// Checks Runtime against a game copy built in a fresh temporary folder for each test. Stub
	/// copies executables from the stubs folder into that copy, and each test then checks the
	/// folder rules, Verify's rows and messages, starting the game, or RunHelper's output, timeout
	/// and failures. Dispose removes the whole folder afterwards. Two tests start the system
	/// programs sleep and sh directly, so they need a host that provides them.
	/// </summary>
	public class RuntimeTests : IDisposable {
		/// <summary>
		/// Four levels up from the test binaries' folder.
		/// </summary>
		private static readonly string stubs = Path.Combine(AppContext.BaseDirectory, "../../../../stubs");
		/// <summary>
		/// xUnit makes a new instance per test, so every test gets its own empty root.
		/// </summary>
		private readonly string root = Directory.CreateTempSubdirectory("pacificcity").FullName;

		public void Dispose() {
			Directory.Delete(root, true);
		}

		/// <summary>
		/// Copies a stand-in into the copy; File.Copy keeps its run bit.
		/// </summary>
		private void Stub(string name, string folder) {
			// Creates the target folder first, because File.Copy fails when the destination folder
			// is absent.
			Directory.CreateDirectory(folder);
			File.Copy(Path.Combine(stubs, name), Path.Combine(folder, name));
		}

		[Fact]
		public void VerifyReportsBothFilesOfABuildTree() {
			var game = Path.Combine(root, "out");
			Stub("crackdown.exe", game);
			Directory.CreateDirectory(Path.Combine(game, "assets"));
			File.WriteAllText(Path.Combine(game, "assets", "default.xex"), "XEX2");
			var rows = new List<string>();
			// The out folder now exists, so this is a build tree and the game lives in root/out.
			Assert.False(Runtime.Portable(root));
			Assert.Equal(game, Runtime.GameDirectory(root));
			Assert.Null(Runtime.Verify(root, delegate(string label, string state) { rows.Add(label + ": " + state); }));
			Assert.Equal(new[] { "Game executable: Verified", "Disc executable: Verified" }, rows);
			// An empty disc executable counts as missing.
			File.WriteAllText(Path.Combine(game, "assets", "default.xex"), "");
			rows.Clear();
			// The error message names the file, and the second row turns to Missing.
			Assert.Contains("default.xex", Runtime.Verify(root, delegate(string label, string state) { rows.Add(label + ": " + state); }));
			Assert.Equal("Disc executable: Missing", rows[1]);
		}

		[Fact]
		public void VerifyTellsAPortableCopyToPrepare() {
			// With no out folder the copy is portable and the game folder is root itself;
			// assets/default.xex is absent.
			Stub("crackdown.exe", root);
			Assert.True(Runtime.Portable(root));
			Assert.Equal(root, Runtime.GameDirectory(root));
			var message = Runtime.Verify(root, delegate { });
			Assert.Contains(Runtime.InputDirectory(root), message);
			Assert.Contains("Prepare", message);
			File.Delete(Path.Combine(root, "crackdown.exe"));
			Assert.Contains("game executable", Runtime.Verify(root, delegate { }));
		}

		[Fact]
		public void DiagnosticPlayRunsTheGameAndWritesItsLog() {
			Stub("crackdown.exe", root);
			using (var process = Runtime.Play(root, true)) {
				// Play returns once the process starts, so this polls IsRunning for up to 2000 ms.
				Assert.True(SpinWait.SpinUntil(Runtime.IsRunning, 2000));
				process.WaitForExit();
			}
			Assert.False(Runtime.IsRunning());
			// In a portable copy the game folder is root, so the log lands in root/logs.
			Assert.True(File.Exists(Path.Combine(root, "logs", "crackdown-7.log")));
		}

		[Fact]
		public async Task PrepareCopiesTheDiscFilesWithProgress() {
			Stub("prepare.exe", Path.Combine(root, "launcher"));
			var input = Runtime.InputDirectory(root);
			Directory.CreateDirectory(input);
			// The same ProcessStartInfo is reused for both runs.
			var start = Runtime.PrepareStart(root, true);
			// With an empty input folder the helper exits non-zero, and RunHelper uses its error
			// output as the exception message.
			var problem = await Assert.ThrowsAsync<InvalidOperationException>(() => Runtime.RunHelper(start, null));
			Assert.Contains("No disc files", problem.Message);
			File.WriteAllText(Path.Combine(input, "default.xex"), "XEX2");
			File.WriteAllText(Path.Combine(input, "media.pak"), "PAK");
			var lines = new List<string>();
			var output = await Runtime.RunHelper(start, lines.Add);
			Assert.Equal(3, lines.Count);
			// RunHelper trims its result, so the output ends exactly with the last progress line.
			Assert.EndsWith(lines[2], output);
			Assert.Equal("XEX2", File.ReadAllText(Path.Combine(root, "assets", "default.xex")));
			Assert.Equal(lines, File.ReadAllLines(Path.Combine(root, "launcher", "logs", "prepare.log")));
		}

		[Fact]
		public async Task UpdatesNameTheNewerRelease() {
			Stub("update.exe", Path.Combine(root, "launcher"));
			// 1.10 must count as newer than 1.9, which holds only if versions compare by number,
			// not as text.
			File.WriteAllText(Path.Combine(root, "launcher", "releases.txt"), "1.10\n");
			File.WriteAllText(Path.Combine(root, "version.txt"), "1.9\n");
			Assert.Contains("1.10", await Runtime.RunHelper(Runtime.UpdateStart(root), null, 20000));
			File.Delete(Path.Combine(root, "version.txt"));
			// Without version.txt the helper fails with a non-zero exit code.
			await Assert.ThrowsAsync<InvalidOperationException>(() => Runtime.RunHelper(Runtime.UpdateStart(root), null, 20000));
		}

		[Fact]
		public async Task AHelperPastItsTimeoutIsStopped() {
			var start = new ProcessStartInfo("sleep", "30") { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
			var watch = Stopwatch.StartNew();
			// The 300 ms timeout kills sleep long before its 30 seconds, and the 5000 ms bound
			// shows it did not wait.
			await Assert.ThrowsAsync<TimeoutException>(() => Runtime.RunHelper(start, null, 300));
			Assert.True(watch.ElapsedMilliseconds < 5000);
		}

		[Fact]
		public async Task AHelperThatFailsSilentlyGivesItsExitCode() {
			// sh exits with 3 and writes no error output, so the message falls back to the exit
			// code.
			var start = new ProcessStartInfo("sh", "-c \"exit 3\"") { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
			var problem = await Assert.ThrowsAsync<InvalidOperationException>(() => Runtime.RunHelper(start, null));
			Assert.Contains("exit code 3", problem.Message);
		}
	}
}
