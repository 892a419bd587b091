/*
 * Builds the launcher window from an embedded XAML resource, wires its controls, and keeps a few
 * flags (running, loading, problem) that ShowStatus turns into the Play button, status text and
 * signal colour. CheckFiles and Poll refresh these flags through the Runtime helpers, Launch and
 * PrepareFiles set loading while they work, and a two-second timer notices when the game process
 * starts or stops. Keyboard and gamepad share one input path: ReadController polls XInput,
 * ControllerInput turns buttons and stick into keys, and DuplicateInput drops a key that arrives
 * from both sources at once. Main allows one instance through a named mutex and runs the window.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Windows.Threading;
using Path = System.IO.Path;

namespace PacificCity {
    internal sealed class Launcher {
		private static readonly SolidColorBrush Cyan = new SolidColorBrush(Color.FromRgb(117, 222, 255));
		private static readonly SolidColorBrush Muted = new SolidColorBrush(Color.FromRgb(176, 204, 233));
		private readonly string root;
		private readonly string game;
		private readonly string preferences;
		/// <summary>
		/// Drives Poll every two seconds; started once on the first Loaded and stopped on Closed.
		/// </summary>
		private readonly DispatcherTimer watch = new DispatcherTimer { Interval = TimeSpan.FromSeconds(2) };
		/// <summary>
		/// Polls XInput every 25 ms while a pad answers and every 750 ms while none does;
		/// UpdateController decides whether it runs at all.
		/// </summary>
		private readonly DispatcherTimer controller = new DispatcherTimer();
		private readonly bool portable;
		internal readonly Window Window;
		private readonly Button play;
		private readonly CheckBox quiet;
		private readonly CheckBox diagnostic;
		private readonly CheckBox minimize;
		private readonly ButtonBase[] actions;
		/// <summary>
		/// True only after every button is released and the stick is back near centre, so one press
		/// yields one key.
		/// </summary>
		private bool armed;
		private bool lastPad;
		private Key lastKey;
		/// <summary>
		/// Slot of the pad being read, or -1 while all four slots are scanned.
		/// </summary>
		private int padIndex = -1;
		private Key suppressedKey;
		private long lastInput;
		private string current = "Home";
		/// <summary>
		/// Path the Log button opens; while it is null or the file is absent, ShowStatus hides the
		/// button.
		/// </summary>
		private string log;
		/// <summary>
		/// Message from Runtime.Verify, or null when the files passed; any message disables Play.
		/// </summary>
		private string problem;
		private bool running;
		/// <summary>
		/// Whether the animations are currently running, so UpdateMotion only starts or stops them
		/// when this changes.
		/// </summary>
		private bool animating;
		private bool loading;
		private bool started;
		private Button selection;

		internal Launcher(string basePath) {
			root = basePath;
			game = Runtime.GameDirectory(root);
			portable = Runtime.Portable(root);
			preferences = Path.Combine(root, portable ? "launcher" : @"out\launcher", "preferences.ini");
			using (var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("PacificCity.MainWindow"))
				Window = (Window)XamlReader.Load(stream);
			var area = SystemParameters.WorkArea;
			// Shrinks the window to fit the work area but never enlarges it: a 1600x900 window on
			// a 1280x720 area gives zoom 0.8 and becomes 1280x720.
			var zoom = Math.Min(1, Math.Min(area.Width / Window.Width, area.Height / Window.Height));
			Window.Width *= zoom;
			Window.Height *= zoom;
			using (var icon = System.Drawing.Icon.ExtractAssociatedIcon(Assembly.GetExecutingAssembly().Location)) {
				Window.Icon = Imaging.CreateBitmapSourceFromHIcon(icon.Handle, Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions());
				Window.Icon.Freeze();
			}
			play = FindButton("Play");
			quiet = Find<CheckBox>("Quiet");
			diagnostic = Find<CheckBox>("Diagnostic");
			minimize = Find<CheckBox>("MinimizeOnPlay");
			// This order is the order the gamepad moves focus through in ControllerInput.
			actions = new ButtonBase[] { play, FindButton("Files"), FindButton("Options"), FindButton("Back"), quiet, minimize, diagnostic,
				FindButton("CheckUpdates"), FindButton("Prepare"), FindButton("Refresh"), FindButton("Folder"), FindButton("Log"), FindButton("Minimize"), FindButton("Close") };
			LoadPreferences();
			quiet.Click += delegate { UpdateMotion(); SavePreferences(); };
			minimize.Click += delegate { SavePreferences(); };
			diagnostic.Click += delegate { ShowStatus(); };
			play.Click += delegate { Launch(); };
			foreach (Button item in Find<StackPanel>("Choices").Children) {
				// A button's name doubles as the page name, so Navigate can show the matching page
				// and later refocus the button.
				if (item != play) item.Click += delegate { Navigate(item.Name); };
				item.MouseEnter += delegate { Select(item); };
				item.GotKeyboardFocus += delegate { Select(item); };
			}
			FindButton("Back").Click += delegate { Navigate("Home"); };
			FindButton("Refresh").Click += delegate { CheckFiles(); };
			if (portable) {
				FindButton("Refresh").Width = 252;
				FindButton("Prepare").Visibility = Visibility.Visible;
				FindButton("Prepare").Click += delegate { PrepareFiles(); };
				FindButton("CheckUpdates").Visibility = Visibility.Visible;
				FindButton("CheckUpdates").Click += delegate { CheckUpdates(); };
			}
			FindButton("Folder").Click += delegate { Open(FolderPath()); };
			FindButton("Log").Click += delegate { Open(log); };
			FindButton("Minimize").Click += delegate { Window.WindowState = WindowState.Minimized; };
			FindButton("Close").Click += delegate { Window.Close(); };
			Find<Border>("TitleBar").MouseLeftButtonDown += delegate(object sender, MouseButtonEventArgs e) {
				if (e.ButtonState == MouseButtonState.Pressed && !FindButton("Close").IsMouseOver && !FindButton("Minimize").IsMouseOver) Window.DragMove();
			};
			Window.PreviewKeyDown += delegate(object sender, KeyEventArgs e) {
				// Unmodified keys are checked against recent gamepad input first; Escape and Back
				// only leave a subpage and stay unhandled on Home.
				if (Keyboard.Modifiers == ModifierKeys.None && DuplicateInput(e.Key, false, e.IsRepeat)) e.Handled = true;
				else if (e.Key == Key.Escape || e.Key == Key.Back) {
					if (current != "Home") { Navigate("Home"); e.Handled = true; }
				}
			};
			controller.Tick += delegate { ReadController(); };
			watch.Tick += delegate { Poll(); };
			Window.Loaded += delegate {
				// Loaded can fire again, so the startup work runs only once.
				if (started) return;
				started = true;
				watch.Start();
				UpdateMotion();
				(play.IsEnabled ? play : FindButton("Files")).Focus();
			};
			Window.StateChanged += delegate { UpdateMotion(); };
			// Re-polls at once so the status is current after the user switches back.
			Window.Activated += delegate { if (started) { Poll(); UpdateMotion(); } };
			Window.Deactivated += delegate { UpdateMotion(); };
			// A static event holds its subscribers, so it is removed again on Closed.
			SystemParameters.StaticPropertyChanged += EnvironmentChanged;
			Window.Closed += delegate {
				started = false;
				watch.Stop();
				controller.Stop();
				SystemParameters.StaticPropertyChanged -= EnvironmentChanged;
			};
			// Runs after all handlers and preferences are in place, because it ends in ShowStatus,
			// which touches most controls.
			CheckFiles();
		}

		private void UpdateController() {
			// The pad is read only while the window is shown, focused and idle.
			var wanted = started && Window.IsActive && Window.WindowState != WindowState.Minimized && !running && !loading;
			// Leaving early keeps a press in progress; on a real change the reset stops a held
			// button from firing once polling resumes.
			if (controller.IsEnabled == wanted) return;
			armed = false;
			padIndex = -1;
			controller.Interval = TimeSpan.FromMilliseconds(25);
			controller.IsEnabled = wanted;
		}

		[StructLayout(LayoutKind.Sequential)]
		private struct PadState {
			public uint Packet;
			public ushort Buttons;
			public byte LeftTrigger;
			public byte RightTrigger;
			public short X;
			public short Y;
			public short RightX;
			public short RightY;
		}

		[DllImport("xinput1_4.dll", EntryPoint = "XInputGetState", ExactSpelling = true), DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
		private static extern uint XInputGetState(uint index, out PadState state);

		private void ReadController() {
			if (!controller.IsEnabled || !Window.IsActive) return;
			try {
				// With no pad locked every slot is tried; once one answers, only that slot is
				// read.
				for (var item = 0; item < 4; item++) if (padIndex == -1 || item == padIndex) {
					PadState state;
					if (XInputGetState((uint)item, out state) != 0) continue;
					if (padIndex == -1) controller.Interval = TimeSpan.FromMilliseconds(25);
					padIndex = item;
					ControllerInput(state.Buttons, state.X, state.Y);
					return;
				}
				// No slot answered, so the pad is forgotten and polling slows down.
				armed = false;
				padIndex = -1;
				controller.Interval = TimeSpan.FromMilliseconds(750);
			} catch (DllNotFoundException) {
				// Without XInput the timer stops until UpdateController next switches it on.
				controller.Stop();
			} catch (EntryPointNotFoundException) {
				controller.Stop();
			}
		}

		internal bool DuplicateInput(Key key, bool pad, bool repeat = false) {
			// XInput and the keyboard deliver at the same time.
			if (key == Key.Space) key = Key.Return;
			// Space and Back are folded into Return and Escape so a keyboard key can match the key
			// the pad produces.
			if (key == Key.Back) key = Key.Escape;
			// A fresh keyboard press ends the suppression below; pad presses and repeats keep it.
			if (!pad && !repeat) suppressedKey = Key.None;
			if (repeat && key == suppressedKey) return true;
			var moment = Stopwatch.GetTimestamp();
			// The same key from the other source within an eighth of a second is a duplicate: pad
			// Return, then keyboard Return 50 ms later, returns true and marks Return, so its
			// auto-repeats are dropped too.
			if (lastKey == key && lastPad != pad && moment - lastInput < Stopwatch.Frequency / 8) {
				suppressedKey = key;
				return true;
			}
			lastKey = key;
			lastPad = pad;
			lastInput = moment;
			return false;
		}

		internal void ControllerInput(int buttons, int x, int y) {
			var axis = Math.Max(Math.Abs(x), Math.Abs(y));
			// 12303 is 8192+4096+8+4+2+1, every bit tested below, so arming needs all of them
			// released and both axes under 10000; needing 18000 to fire keeps the stick from
			// flickering.
			if ((buttons & 12303) == 0 && axis < 10000) armed = true;
			if (!armed) return;
			Key key;
			if ((buttons & 8192) != 0) key = Key.Escape;
			else if ((buttons & 4096) != 0) key = Key.Return;
			else if ((buttons & 1) != 0) key = Key.Up;
			else if ((buttons & 2) != 0) key = Key.Down;
			else if ((buttons & 4) != 0) key = Key.Left;
			else if ((buttons & 8) != 0) key = Key.Right;
			else if (axis >= 18000) key = Math.Abs(y) == axis ? (y > 0 ? Key.Up : Key.Down) : (x < 0 ? Key.Left : Key.Right);
			else return;
			// Disarms so a held button or stick gives no further keys until released.
			armed = false;
			if (DuplicateInput(key, true)) return;
			if (key == Key.Escape) {
				if (current != "Home") Navigate("Home");
				return;
			}
			// Only visible, enabled controls take part, so hidden page buttons are skipped.
			var focusable = actions.Where(delegate(ButtonBase item) { return item.IsVisible && item.IsEnabled; }).ToList();
			if (focusable.Count == 0) return;
			var focused = FocusManager.GetFocusedElement(Window) as ButtonBase;
			var position = focusable.IndexOf(focused);
			if (key == Key.Return && position >= 0) {
				var check = focused as CheckBox;
				// Raising the Click event alone runs the handlers without toggling, so a CheckBox
				// is flipped here first; an unset state becomes checked.
				if (check != null) check.IsChecked = !check.IsChecked ?? true;
				focused.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent, focused));
				return;
			}
			var direction = key == Key.Up || key == Key.Left ? -1 : 1;
			// Moves with wraparound, so with five items Up from the first gives (0-1+5)%5 = 4;
			// with nothing focused the first item is chosen.
			FocusManager.SetFocusedElement(Window, focusable[position < 0 ? 0 : (position + direction + focusable.Count) % focusable.Count]);
		}

		internal T Find<T>(string name) where T : FrameworkElement {
			// Returns null for an unknown name, but a control of another type throws on the cast.
			return (T)Window.FindName(name);
		}

		private Button FindButton(string name) {
			return Find<Button>(name);
		}

		private void EnvironmentChanged(object sender, PropertyChangedEventArgs e) {
			if (e.PropertyName == "ClientAreaAnimation" || e.PropertyName == "HighContrast") UpdateMotion();
		}

		/// <summary>
		/// Without a file the XAML defaults stay; reduced motion needs the exact line
		/// reduce_motion=1, while minimize stays on unless minimize=0 is present.
		/// </summary>
		private void LoadPreferences() {
			if (!File.Exists(preferences)) return;
			try {
				var lines = File.ReadAllLines(preferences);
				quiet.IsChecked = lines.Contains("reduce_motion=1");
				minimize.IsChecked = !lines.Contains("minimize=0");
			} catch (Exception error) {
				Error("Could not read launcher settings.", error);
			}
		}

		private void SavePreferences() {
			try {
				Directory.CreateDirectory(Path.GetDirectoryName(preferences));
				// Writes a side file and swaps it in, so a failed write leaves the old settings
				// whole.
				var destination = preferences + ".new";
				File.WriteAllLines(destination, new[] {
					"reduce_motion=" + (quiet.IsChecked == true ? "1" : "0"),
					"minimize=" + (minimize.IsChecked == true ? "1" : "0") });
				if (File.Exists(preferences))
					File.Replace(destination, preferences, null);
				else
					File.Move(destination, preferences);
			} catch (Exception error) { Error("Settings will only apply until the launcher closes.", error); }
		}

		private void UpdateMotion() {
			UpdateController();
			// Windows animation settings override the user's choice, which is then disabled with
			// an explanation.
			var reduced = !SystemParameters.ClientAreaAnimation || SystemParameters.HighContrast;
			quiet.IsEnabled = !reduced;
			Find<TextBlock>("QuietHelp").Text = reduced ? "Windows has disabled animation." : "Use a still skyline and turn off menu animations.";
			var active = started && Window.IsActive && !(reduced || quiet.IsChecked == true) && Window.WindowState != WindowState.Minimized;
			var glint = Find<FrameworkElement>("Glint");
			// Leaves early when nothing changed, so running animations are not restarted.
			if (active == animating) return;
			animating = active;
			if (!active) {
				glint.BeginAnimation(Canvas.LeftProperty, null);
				glint.Visibility = Visibility.Hidden;
				Find<System.Windows.Shapes.Path>("Marker").BeginAnimation(Canvas.TopProperty, null);
				// Puts the marker back on the selection without animation, because animating is now
				// false.
				Select(selection ?? play);
				Find<FrameworkElement>("Beacon").BeginAnimation(UIElement.OpacityProperty, null);
			} else {
				glint.Visibility = play.IsEnabled ? Visibility.Visible : Visibility.Hidden;
				// The glint sweeps from 65 to 369 and back every 3.2 seconds, easing in and out.
				glint.BeginAnimation(Canvas.LeftProperty, new DoubleAnimation(65, 369, TimeSpan.FromSeconds(3.2)) {
					AutoReverse = true, RepeatBehavior = RepeatBehavior.Forever, AccelerationRatio = .22, DecelerationRatio = .22 });
				Find<FrameworkElement>("Beacon").BeginAnimation(UIElement.OpacityProperty, new DoubleAnimation(.34, 1, TimeSpan.FromSeconds(2.4)) {
					AutoReverse = true, RepeatBehavior = RepeatBehavior.Forever });
			}
		}

		private void Select(Button button) {
			// The marker position needs a finished layout and only exists on Home.
			if (current != "Home" || !button.IsArrangeValid) return;
			selection = button;
			var marker = Find<System.Windows.Shapes.Path>("Marker");
			// Centres the marker on the button's middle; the 9 is subtracted from that midpoint.
			var top = button.TranslatePoint(new Point(0, button.ActualHeight / 2), Find<Grid>("Home")).Y - 9;
			var previous = Canvas.GetTop(marker);
			// The old animation is cleared so the local value set next takes effect;
			// FillBehavior.Stop lets that value show when the new one ends.
			marker.BeginAnimation(Canvas.TopProperty, null);
			Canvas.SetTop(marker, top);
			if (animating && top != previous)
				marker.BeginAnimation(Canvas.TopProperty, new DoubleAnimation(previous, top, TimeSpan.FromMilliseconds(160)) {
					EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }, FillBehavior = FillBehavior.Stop });
		}

		internal void Navigate(string page) {
			var home = page == "Home";
			var main = Find<Grid>("Home");
			var panel = Find<Grid>("Panel");
			main.Visibility = home ? Visibility.Visible : Visibility.Collapsed;
			panel.Visibility = home ? Visibility.Collapsed : Visibility.Visible;
			play.IsDefault = home;
			foreach (var item in new[] { "Options", "Files" })
				Find<FrameworkElement>(item + "Page").Visibility = item == page ? Visibility.Visible : Visibility.Collapsed;
			var previous = current;
			current = page;
			if (home) {
				// Forces layout now, because Select does nothing until the buttons are arranged.
				main.UpdateLayout();
				// Returns focus to the button that opened the page that was left.
				var restored = previous == "Home" ? play : FindButton(previous);
				if (restored.IsEnabled) restored.Focus();
				Select(restored);
			} else {
				// The heading reuses the label of the button named after the page.
				Find<TextBlock>("Heading").Text = FindButton(page).Content.ToString();
				if (page == "Files" && !loading) CheckFiles();
				FindButton("Back").Focus();
			}
			if (portable) ShowStatus();
			// Page fades run only while animations are on.
			if (!animating) return;
			(home ? main : panel).BeginAnimation(UIElement.OpacityProperty, new DoubleAnimation(.30, 1, TimeSpan.FromMilliseconds(180)) { FillBehavior = FillBehavior.Stop });
		}

		private void Poll() {
			// Launch and PrepareFiles manage the flags themselves while loading.
			if (loading) return;
			var alive = Runtime.IsRunning();
			// Re-verifies only when the game starts or stops, not every tick.
			if (alive == running) return;
			running = alive;
			CheckFiles();
		}

		private string FolderPath() {
			// The Files page of a portable install opens the input folder; everywhere else opens
			// the game folder.
			if (!portable || current != "Files") return game;
			return Runtime.InputDirectory(root);
		}

		private void ShowStatus() {
			UpdateController();
			// The first match wins: running, then preparing, then a file problem, then a pending
			// diagnostic run.
			var status = running ? "Game running" : loading ? "Preparing files" : problem != null ? "Check game files" : diagnostic.IsChecked == true ? "Diagnostic run ready" : "Ready to play";
			play.IsEnabled = problem == null && !running && !loading;
			play.Content = running ? "Playing" : "Play";
			play.Tag = running ? "\uE7FC" : "\uE768";
			Find<FrameworkElement>("Glint").Visibility = animating && play.IsEnabled ? Visibility.Visible : Visibility.Hidden;
			Find<TextBlock>("Status").Text = status;
			Find<Ellipse>("Signal").Fill = running ? Cyan : problem != null ? Brushes.Orange : new SolidColorBrush(Color.FromRgb(76, 249, 192));
			// File.Exists is false for a null path, so the button also hides when no log is set.
			FindButton("Log").Visibility = File.Exists(log) ? Visibility.Visible : Visibility.Collapsed;
			FindButton("Folder").IsEnabled = Directory.Exists(FolderPath());
			FindButton("Refresh").IsEnabled = !loading;
			FindButton("Prepare").IsEnabled = !running && !loading;
		}

		private void Package(string label, string state) {
			// Builds one row for the Files page; Runtime.Verify is given this method and calls it
			// for each entry it reports, and only the state Verified is shown in cyan.
			var row = new DockPanel { Margin = new Thickness(0, 0, 14, 9) };
			var value = new TextBlock { Text = state, Foreground = state == "Verified" ? Cyan : Muted, FontSize = 15 };
			DockPanel.SetDock(value, Dock.Right);
			row.Children.Add(value);
			row.Children.Add(new TextBlock { Text = label, FontSize = 17 });
			Find<StackPanel>("Packages").Children.Add(row);
		}

		private void CheckFiles() {
			// Cleared first because Verify adds the rows again.
			Find<StackPanel>("Packages").Children.Clear();
			problem = Runtime.Verify(root, Package);
			running = Runtime.IsRunning();
			var status = Find<TextBlock>("GameState");
			status.Text = problem ?? "Disc executable verified. Ready for profile 7.";
			status.ToolTip = status.Text;
			ShowStatus();
		}

		private async void PrepareFiles() {
			if (loading) return;
			if (Runtime.IsRunning()) {
				CheckFiles(); return;
			}
			loading = true;
			var status = Find<TextBlock>("GameState");
			var diagnosticMode = diagnostic.IsChecked == true;
			// A diagnostic run is one-shot, so the box is cleared before the helper starts.
			diagnostic.IsChecked = false;
			log = null;
			ShowStatus();
			status.Text = "Checking files in assets…";
			status.ToolTip = null;
			try {
				// The helper reports progress through the callback, which replaces the status
				// text.
				await Runtime.RunHelper(Runtime.PrepareStart(root, diagnosticMode), text => status.Text = text);
			} catch (Exception error) {
				Error("Could not prepare game files.", error);
			} finally {
				// Runs on success and failure: the log path is kept for a diagnostic run, loading
				// is cleared and the files are checked again, which re-enables the buttons.
				if (diagnosticMode) log = Path.Combine(root, @"launcher\logs\prepare.log");
				loading = false;
				CheckFiles();
			}
		}

		private async void CheckUpdates() {
			var button = FindButton("CheckUpdates");
			var result = Find<TextBox>("UpdateResult");
			button.IsEnabled = false;
			result.Visibility = Visibility.Visible;
			result.Foreground = Cyan;
			result.Text = "Checking for updates…";
			try {
				// A null result from the helper becomes a prompt to try again; an exception shows
				// its message in orange.
				result.Text = await Runtime.RunHelper(Runtime.UpdateStart(root), null, 20000)
					?? "No update information received. Try again.";
			} catch (Exception error) {
				result.Foreground = Brushes.Orange;
				result.Text = error.Message;
			} finally {
				button.IsEnabled = true;
			}
		}

		private void Open(string path) {
			try {
				// Shell execute lets Windows open a folder or a log file with its default program.
				Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
			} catch (Exception error) { Error("Could not open this item.", error); }
		}

		private void Launch() {
			if (loading || !play.IsEnabled) return;
			// Set while starting so a second click or Poll cannot interfere.
			loading = true;
			try {
				var process = Runtime.Play(root, diagnostic.IsChecked == true);
				if (process == null) throw new InvalidOperationException("Windows did not return a game process.");
				// The log path is read before the diagnostic box is cleared.
				log = diagnostic.IsChecked == true ? Path.Combine(game, @"logs\crackdown-7.log") : null;
				diagnostic.IsChecked = false;
				running = true;
				var hide = minimize.IsChecked == true;
				// Exited arrives off the UI thread, so the work is sent to the dispatcher and
				// skipped once the window has closed.
				process.Exited += delegate {
					process.Dispose();
					Window.Dispatcher.BeginInvoke((Action)delegate {
						if (!started) return;
						Poll();
						// Restores the window only if this launch minimized it and it is still
						// minimized.
						if (hide && Window.WindowState == WindowState.Minimized) Window.WindowState = WindowState.Normal;
					});
				};
				// Enabled only after the handler is attached.
				process.EnableRaisingEvents = true;
				if (hide) Window.WindowState = WindowState.Minimized;
			} catch (Exception error) {
				// CheckFiles refreshes the status before the message box blocks.
				CheckFiles(); Error("Could not start Crackdown.", error);
			} finally {
				loading = false;
				ShowStatus();
			}
		}

		private void Error(string text, Exception error) {
			MessageBox.Show(text + Environment.NewLine + error.Message, "Crackdown Launcher", MessageBoxButton.OK, MessageBoxImage.Warning);
		}

		[STAThread]
		private static int Main() {
			bool createdNew;
			// The Local prefix scopes the mutex to the user's session; a second launcher finds it
			// and exits with 0.
			using (var once = new Mutex(true, @"Local\PacificCity.CrackdownLauncher", out createdNew)) {
				if (!createdNew) {
					MessageBox.Show("The launcher is already open.", "Crackdown Launcher");
					return 0;
				}
				try {
					// The exit code comes from Application.Run; any exception from startup or the
					// window is shown and gives exit code 1.
					return new Application().Run(new Launcher(AppDomain.CurrentDomain.BaseDirectory).Window);
				} catch (Exception error) {
					MessageBox.Show(error.GetBaseException().Message, "Crackdown Launcher", MessageBoxButton.OK, MessageBoxImage.Error);
					return 1;
				} finally {
					// Reached only by the instance that created and owns the mutex.
					once.ReleaseMutex();
				}
			}
		}
	}
}
