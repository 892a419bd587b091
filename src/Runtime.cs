/*
 * The game's layout on disk and the outside programs the launcher starts. A build tree keeps the
 * game in root/out; without that folder the copy is portable and root is the game folder, with the
 * player's disc files in root/input and the helpers prepare.exe and update.exe in root/launcher.
 * RunHelper runs either helper and hands its output back a line at a time.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading.Tasks;

namespace PacificCity {
	internal static class Runtime {
		internal static string GameDirectory(string root) {
			return Portable(root) ? root : Path.Combine(root, "out");
		}

		internal static bool Portable(string root) {
			return !Directory.Exists(Path.Combine(root, "out"));
		}

		internal static string InputDirectory(string root) {
			return Path.Combine(root, "input");
		}

		/// <summary>
		/// Reports the game and disc executables to package, each Verified when it exists and is
		/// not empty, and returns null when both are, else a message about the first missing one.
		/// </summary>
		internal static string Verify(string root, Action<string, string> package) {
			var game = GameDirectory(root);
			var files = new[] { Path.Combine(game, "crackdown.exe"), Path.Combine(game, "assets", "default.xex") };
			var present = Array.ConvertAll(files, delegate(string file) { return File.Exists(file) && new FileInfo(file).Length > 0; });
			package("Game executable", present[0] ? "Verified" : "Missing");
			package("Disc executable", present[1] ? "Verified" : "Missing");
			if (!present[0]) return "The game executable " + files[0] + " is missing.";
			if (present[1]) return null;
			// Only a portable copy has the input folder and the Prepare button.
			return Portable(root) ? "The disc executable is missing. Put your disc files into " + InputDirectory(root) + " and choose Prepare."
				: "The disc executable " + files[1] + " is missing.";
		}

		internal static bool IsRunning() {
			var found = Process.GetProcessesByName("crackdown");
			foreach (var item in found) item.Dispose();
			return found.Length > 0;
		}

		/// <summary>
		/// Starts the game in its folder; a diagnostic run writes logs/crackdown-7.log there.
		/// </summary>
		internal static Process Play(string root, bool diagnostic) {
			var game = GameDirectory(root);
			var start = new ProcessStartInfo(Path.Combine(game, "crackdown.exe")) { WorkingDirectory = game, UseShellExecute = false };
			if (diagnostic) start.Arguments = "--log \"" + Path.Combine(game, "logs", "crackdown-7.log") + "\"";
			return Process.Start(start);
		}

		/// <summary>
		/// Copies the disc files from the input folder into the game's assets; a diagnostic run
		/// also writes launcher/logs/prepare.log.
		/// </summary>
		internal static ProcessStartInfo PrepareStart(string root, bool diagnostic) {
			var arguments = "\"" + InputDirectory(root) + "\" \"" + Path.Combine(GameDirectory(root), "assets") + "\"";
			if (diagnostic) arguments += " --log \"" + Path.Combine(root, "launcher", "logs", "prepare.log") + "\"";
			return new ProcessStartInfo(Path.Combine(root, "launcher", "prepare.exe"), arguments) {
				UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true };
		}

		internal static ProcessStartInfo UpdateStart(string root) {
			return new ProcessStartInfo(Path.Combine(root, "launcher", "update.exe"), "\"" + GameDirectory(root) + "\"") {
				UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true };
		}

		/// <summary>
		/// Runs a helper and returns its trimmed output, or null when it printed none. Each line
		/// goes to progress on the caller's thread as it arrives; a timeout above 0 milliseconds
		/// kills a helper that has not finished by then, and a non-zero exit code throws with the
		/// helper's error output.
		/// </summary>
		internal static async Task<string> RunHelper(ProcessStartInfo start, Action<string> progress, int timeout = 0) {
			using (var process = Process.Start(start)) {
				var errors = process.StandardError.ReadToEndAsync();
				var output = new StringBuilder();
				Func<Task> read = async delegate {
					string line;
					while ((line = await process.StandardOutput.ReadLineAsync()) != null) {
						output.AppendLine(line);
						if (progress != null) progress(line);
					}
				};
				var reading = read();
				if (timeout > 0 && await Task.WhenAny(reading, Task.Delay(timeout)) != reading) {
					process.Kill();
					throw new TimeoutException(Path.GetFileName(start.FileName) + " gave no answer within " + timeout / 1000.0 + " seconds.");
				}
				await reading;
				var message = (await errors).Trim();
				process.WaitForExit();
				if (process.ExitCode != 0)
					throw new InvalidOperationException(message.Length > 0 ? message : Path.GetFileName(start.FileName) + " ended with exit code " + process.ExitCode + ".");
				var text = output.ToString().Trim();
				return text.Length > 0 ? text : null;
			}
		}
	}
}
