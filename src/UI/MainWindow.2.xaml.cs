/*
 * Builds the browser's main window: the constructor creates the tab manager, resource governor,
 * game detector and overlay, then wires their events to history, downloads, ad-block badges,
 * session saving and sync. Loaded then splits by role. A secondary (torn-off) window just opens
 * one tab. The primary window restores the saved session and starts the hotkey, tray, autosave,
 * update checks and account sync. Sync and session saving are both debounced: changes set a flag
 * or restart a short timer, and the real work runs once the burst ends.
 */
using Sellelix.Core;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Web;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Interop;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using System.Windows.Threading;
using MessageBox = System.Windows.MessageBox;
using TextBox = System.Windows.Controls.TextBox;

namespace Sellelix.UI;

public partial class MainWindow : Window
{
	private readonly List<TabDragSlot> _dragSlots = new List<TabDragSlot>();

	// One library and one vault for every window, so a torn-off window's history and bookmarks are kept.
	private static readonly Library _library = new Library();

	private static readonly PasswordVault _vault = new PasswordVault();

	private static bool _libraryLoaded;

	/// <summary>
	/// Side-panel web views keyed by site; the governor's ExtraViews and ExtraAudible callbacks
	/// read its values.
	/// </summary>
	private readonly Dictionary<string, WebView2> _sideViews = new Dictionary<string, WebView2>();

	private readonly Dictionary<string, Ellipse> _railBadges = new Dictionary<string, Ellipse>();

	private readonly Dictionary<string, ToggleButton> _railButtons = new Dictionary<string, ToggleButton>();

	private readonly List<SuggestionItem> _currentSuggestions = new List<SuggestionItem>();

	/// <summary>
	/// -1 means no suggestion is selected.
	/// </summary>
	private int _selectedSuggestionIndex = -1;

	private ResizeMode _resizeModeBeforeFullScreen = ResizeMode.CanResize;

	/// <summary>
	/// Set at the start of every real sync attempt; the poll timer and the Activated handler
	/// compare against it to throttle syncing.
	/// </summary>
	private DateTime _lastPoll = DateTime.MinValue;

	private DateTime _lastHandoffTime = DateTime.MinValue;

	/// <summary>
	/// Keyed by tab; entries are dropped when the tab leaves Tabs.Tabs so closed tabs are not held
	/// here.
	/// </summary>
	private readonly HashSet<BrowserTab> _translated = new HashSet<BrowserTab>();

	private readonly Dictionary<BrowserTab, string> _offeredFor = new Dictionary<BrowserTab, string>();

	/// <summary>
	/// startHidden shows the window fully transparent and off the taskbar; isSecondary skips
	/// restoring saved bounds and makes Loaded open a single tab instead of the session.
	/// </summary>
	public MainWindow(string? startUrl = null, bool startHidden = false, bool isSecondary = false)
	{
		InitializeComponent();
		_startUrl = startUrl;
		_isSecondary = isSecondary;
		_settings = App.Settings;
		if (!_isSecondary)
		{
			ApplySavedBounds();
		}
		_startHidden = startHidden;
		if (startHidden)
		{
			// The window is still shown, so Loaded runs, but it cannot be seen; Loaded then calls
			// Hide for the primary window.
			Opacity = 0.0;
			ShowInTaskbar = false;
		}
		// The first (primary) window loads the shared library and vault and marks sync dirty on their changes.
		if (!_libraryLoaded)
		{
			// The flag is static and set before loading, so every later window skips this block
			// and shares the loaded data.
			_libraryLoaded = true;
			_library.Load();
			_vault.Load();
			_vault.Changed += delegate
			{
				MarkSyncDirty();
			};
			_library.Bookmarks.CollectionChanged += delegate
			{
				MarkSyncDirty();
			};
		}
		// Tabs must exist before the governor, which takes it in its constructor.
		Tabs = new TabManager(ContentHost);
		Governor = new ResourceGovernor(Tabs, _settings);
		_detector = new GameDetector(_settings);
		GameCatalog.Start();
		_overlay = new OverlayController(_settings, _detector, Governor, OpenInNewTab, App.SaveSettings);
		// The governor also counts side-panel and overlay web views when discarding or checking
		// for audio; ExtraAudible is true if any side view or overlay page is playing sound.
		Governor.ExtraViews = () => _sideViews.Values.Concat(_overlay.Views);
		Governor.DiscardExtras = DiscardSideAndOverlay;
		Governor.ExtraAudible = () => _sideViews.Values.Any((WebView2 v) => v.CoreWebView2?.IsDocumentPlayingAudio ?? false) || _overlay.Pages.Any((OverlayPage p) => p.IsAudible);
		DataContext = this;
		TabStrip.ItemsSource = Tabs.Visible;
		SpaceList.ItemsSource = Tabs.Spaces;
		Tabs.Spaces.CollectionChanged += delegate
		{
			MarkSyncDirty();
		};
		Tabs.PropertyChanged += Tabs_PropertyChanged;
		Tabs.Tabs.CollectionChanged += delegate
		{
			UpdateTabWidths();
		};
		Tabs.LayoutChanged += delegate
		{
			UpdateTabWidths();
		};
		// Private tabs are kept out of history; the translate and extension offers still run for
		// them.
		Tabs.TabNavigated += (sender, tab) =>
		{
			if (!tab.IsPrivate)
			{
				_library.AddVisit(tab.Title, tab.Url);
			}
			OfferTranslateAsync(tab);
			OfferExtensionInstall(tab);
		};
		Tabs.WebMessage += (sender, message) =>
		{
			OnWebMessage(message.Item1, message.Item2);
		};
		Tabs.FullScreenChanged += (sender, on) =>
		{
			SetFullScreen(on);
		};
		// The handler hops onto the UI thread and only touches the badge when the count belongs to
		// the active tab's core; a count of 150 shows "99+", and 0 hides the badge.
		AdBlock.BlockedCountChanged += (core, count) =>
		{
			Dispatcher.InvokeAsync(delegate
			{
				if (Tabs.Active?.Core == core)
				{
					ShieldBadgeText.Text = (count > 99 ? "99+" : count.ToString());
					ShieldBadge.Visibility = (count > 0 ? Visibility.Visible : Visibility.Collapsed);
				}
			});
		};
		// If the downloads panel is already open it is refreshed in place; otherwise an info bar
		// offers to open it or the folder.
		Tabs.DownloadAdded += (sender, item) =>
		{
			UpdateDownloadsIndicator();
			if (_sideMode == "downloads")
			{
				OpenSide("downloads");
			}
			else
			{
				ShowInfo("Скачивание: " + item.FileName, ("Загрузки", delegate
				{
					OpenSide("downloads");
				}), ("В папку", item.ShowInFolder));
			}
			// Each download gets its own handler: finishing refreshes the indicator and shows an
			// "open" notice, and a change in IsInProgress only refreshes the indicator.
			item.PropertyChanged += (s, pe) =>
			{
				if (pe.PropertyName == "IsDone" && item.IsDone)
				{
					UpdateDownloadsIndicator();
					ShowInfo("Файл скачан: " + item.FileName, ("Открыть", item.Open), ("В папку", item.ShowInFolder));
				}
				else if (pe.PropertyName == "IsInProgress")
				{
					UpdateDownloadsIndicator();
				}
			};
		};
		_detector.GameStarted += async (sender, game) =>
		{
			_overlay.GameStarted(game);
			await Governor.SetGamingAsync(true, game.Name);
		};
		_detector.GameEnded += async delegate
		{
			_overlay.GameEnded();
			await Governor.SetGamingAsync(false, null);
		};
		BuildRail();
		InitSideWindow();
		SizeChanged += delegate
		{
			UpdateTabWidths();
			SyncSideWindow();
		};
		LocationChanged += delegate
		{
			SyncSideWindow();
		};
		IsVisibleChanged += delegate
		{
			SyncSideWindow();
		};
		StateChanged += MainWindow_StateChanged;
		Loaded += MainWindow_Loaded;
		Closing += MainWindow_Closing;
		PreviewKeyDown += MainWindow_PreviewKeyDown;
		// ThreadPreprocessMessage is a thread-wide static event, so it is removed in Closed to
		// stop a closed window from still receiving messages.
		ComponentDispatcher.ThreadPreprocessMessage += OnThreadPreprocessMessage;
		PreviewMouseLeftButtonUp += (s, e) =>
		{
			if (_dragging)
			{
				FinishDrag(e);
			}
		};
		SourceInitialized += delegate
		{
			Native.DarkTitleBar(new WindowInteropHelper(this).Handle);
		};
		Closed += delegate
		{
			ComponentDispatcher.ThreadPreprocessMessage -= OnThreadPreprocessMessage;
			StopCast();
			// Closing the last window shuts the app down; if only secondary windows remain, the
			// first one is promoted so that SaveSession records bounds again.
			List<MainWindow> others = System.Windows.Application.Current.Windows.OfType<MainWindow>().Where((MainWindow w) => w != this).ToList();
			if (others.Count == 0)
			{
				System.Windows.Application.Current.Shutdown();
				return;
			}
			if (!others.Any((MainWindow w) => !w._isSecondary))
			{
				others[0]._isSecondary = false;
			}
		};
		// _exiting is set before saving so other handlers can tell the app is ending with the user
		// session.
		System.Windows.Application.Current.SessionEnding += delegate
		{
			_exiting = true;
			SaveSession();
		};
		// Besides scheduling a save, this drops per-tab state for removed tabs and stops casting
		// if the cast tab was closed.
		Tabs.Tabs.CollectionChanged += (sender, e) =>
		{
			ScheduleSessionSave();
			if (e.OldItems != null)
			{
				foreach (BrowserTab tab in e.OldItems)
				{
					_translated.Remove(tab);
					_offeredFor.Remove(tab);
					if (tab == _castTab)
					{
						StopCast();
					}
				}
			}
		};
		Tabs.TabNavigated += delegate
		{
			ScheduleSessionSave();
		};
	}

	public TabManager Tabs { get; }

	public ResourceGovernor Governor { get; }

	private void MainWindow_Loaded(object sender, RoutedEventArgs e)
	{
		if (_isSecondary)
		{
			if (!string.IsNullOrWhiteSpace(_startUrl))
			{
				Tabs.NewTab(_startUrl);
			}
			else
			{
				Tabs.NewTab();
			}
			UpdateTabWidths();
			UpdateDownloadsIndicator();
			BookmarksItems.ItemsSource = _library.Bookmarks;
			BookmarksBar.Visibility = (_settings.ShowBookmarksBar ? Visibility.Visible : Visibility.Collapsed);
		}
		else
		{
			// The second argument is false for a hidden start.
			Tabs.Restore(JsonStore.Load<SessionData>(AppPaths.SessionFile), !_startHidden);
			if (!string.IsNullOrWhiteSpace(_startUrl))
			{
				OpenInNewTab(_startUrl);
			}
			Governor.Start();
			_detector.Start();
			_hotkey = new HotkeyService(this);
			_hotkey.Pressed += delegate
			{
				_overlay.Toggle(_detector.Current);
			};
			// RegisterDefault returns false when the shortcut cannot be registered; the overlay is
			// then reachable only from the UI and the tray.
			if (!_hotkey.RegisterDefault())
			{
				System.Windows.MessageBox.Show(this, "Сочетание Alt+E уже занято другой программой, поэтому оверлей по нему не откроется. Оверлей можно открыть кнопкой с геймпадом в окне браузера.", "SELLELIX", MessageBoxButton.OK, MessageBoxImage.Asterisk);
			}
			_tray = new TrayService(delegate
			{
				ShowFromTray();
			}, delegate
			{
				ShowFromTray();
				Tabs.NewTab();
				FocusAddress();
			}, delegate
			{
				_overlay.Toggle(_detector.Current);
			}, ExitApp);
			_tray.BalloonClicked += delegate
			{
				ShowFromTray();
				if (_notifySite != null)
				{
					OpenSide(_notifySite);
				}
			};
			UpdateTabWidths();
			UpdateDownloadsIndicator();
			BookmarksItems.ItemsSource = _library.Bookmarks;
			BookmarksBar.Visibility = (_settings.ShowBookmarksBar ? Visibility.Visible : Visibility.Collapsed);
			// Autosave every 45 s, skipped while the window is hidden or minimized.
			_autosave = new DispatcherTimer
			{
				Interval = TimeSpan.FromSeconds(45.0)
			};
			_autosave.Tick += delegate
			{
				if (IsVisible && base.WindowState != WindowState.Minimized)
				{
					SaveSession();
				}
			};
			_autosave.Start();
			WarmUpKeepAliveAsync();
			if (_startHidden)
			{
				Hide();
				Governor.SetMinimizedAsync(true);
			}
			_updateCheckTimer = new DispatcherTimer
			{
				Interval = TimeSpan.FromMinutes(20.0)
			};
			_updateCheckTimer.Tick += async delegate
			{
				await CheckForUpdatesAsync();
			};
			_updateCheckTimer.Start();
			// The first update check runs 5 s after load; ContinueWith runs on the thread pool, so
			// the check is sent back to the dispatcher. atStart lets it install automatically.
			Task.Delay(5000).ContinueWith((Task _) => base.Dispatcher.BeginInvoke(new Func<Task>(async delegate
			{
				await CheckForUpdatesAsync(atStart: true);
			}), Array.Empty<object>()));
			StartSync();
		}
	}

	/// <summary>
	/// Only the primary window calls this. Sync is driven by a 4 s debounce after local changes and
	/// a 60 s poll. The poll fires while the window is visible, active and not minimized, or
	/// otherwise once more than 10 minutes have passed since the last sync. Activation syncs if
	/// more than 5 s have passed, and signing out resets the stored sync state.
	/// </summary>
	private void StartSync()
	{
		UpdateAccountButton();
		if (LanlavexAccount.Instance.SignedIn)
		{
			LanlavexAccount.Instance.RefreshUserAsync();
		}
		LanlavexAccount.Instance.Changed += delegate
		{
			base.Dispatcher.BeginInvoke(new Action(UpdateAccountButton), Array.Empty<object>());
		};
		// Before this line _local and _debounce are null, so MarkSyncDirty only sets the flag and
		// the first sync below picks the change up.
		_local = new SyncService.Local(_library, Tabs, _vault, _settings, SyncService.LoadState());
		_debounce = new DispatcherTimer
		{
			Interval = TimeSpan.FromSeconds(4.0)
		};
		_debounce.Tick += async delegate
		{
			_debounce.Stop();
			await SyncNowAsync();
		};
		_syncTimer = new DispatcherTimer
		{
			Interval = TimeSpan.FromSeconds(60.0)
		};
		_syncTimer.Tick += async delegate
		{
			if ((IsVisible && WindowState != WindowState.Minimized && base.IsActive) || DateTime.Now - _lastPoll > TimeSpan.FromMinutes(10.0))
			{
				await SyncNowAsync();
			}
		};
		_syncTimer.Start();
		// In full screen the window is topmost only while active, so other windows can come
		// forward after it loses focus.
		base.Activated += delegate
		{
			if (_isFullScreen)
			{
				base.Topmost = true;
			}
			if (base.WindowState != WindowState.Minimized)
			{
				Tabs.EnsureActiveAwake();
			}
		};
		base.Deactivated += delegate
		{
			if (_isFullScreen)
			{
				base.Topmost = false;
			}
		};
		base.Activated += async delegate
		{
			if (DateTime.Now - _lastPoll > TimeSpan.FromSeconds(5.0))
			{
				await SyncNowAsync();
			}
		};
		Tabs.TabNavigated += delegate
		{
			MarkSyncDirty();
		};
		Tabs.Tabs.CollectionChanged += delegate
		{
			MarkSyncDirty();
		};
		Tabs.LayoutChanged += delegate
		{
			MarkSyncDirty();
		};
		LanlavexAccount.Instance.Changed += delegate
		{
			base.Dispatcher.BeginInvoke(new Action(delegate
			{
				if (!LanlavexAccount.Instance.SignedIn)
				{
					SyncService.ResetState();
				}
			}), Array.Empty<object>());
		};
		// The initial sync is started without awaiting it.
		SyncNowAsync();
	}

	/// <summary>
	/// Nothing is marked while _local is applying incoming data, so applied remote changes are not
	/// sent straight back. Each call restarts the 4 s debounce: changes at 0, 2 and 3 s give one
	/// sync at about 7 s.
	/// </summary>
	private void MarkSyncDirty()
	{
		if (!(_local?.Applying ?? false) && LanlavexAccount.Instance.SignedIn && _settings.SyncEnabled)
		{
			_syncDirty = true;
			_debounce?.Stop();
			_debounce?.Start();
		}
	}

	/// <summary>
	/// Returns a status text for the UI. The dirty flag is cleared before awaiting, so changes made
	/// during the sync set it again. A failed push restores it so the next sync retries; manual
	/// forces a push.
	/// </summary>
	private async Task<string> SyncNowAsync(bool restart = false, bool manual = false)
	{
		LanlavexAccount account = LanlavexAccount.Instance;
		if (_local == null || !_settings.SyncEnabled || !account.SignedIn)
		{
			return "Синхронизация выключена.";
		}
		_lastPoll = DateTime.Now;
		bool dirty = _syncDirty || manual;
		_syncDirty = false;
		SyncService.Result result = await SyncService.SyncAsync(account, _local, _settings, base.Dispatcher, dirty, restart);
		if (!result.Ok && dirty)
		{
			_syncDirty = true;
		}
		return result.Text;
	}

	/// <summary>
	/// The account opens its login page in a new tab through the first callback and closes that tab
	/// through the second. On success sync is turned on and a manual sync runs. A cancel shows no
	/// message, and the settings view is reopened in every case.
	/// </summary>
	private async Task<string?> LoginAsync()
	{
		string err = await LanlavexAccount.Instance.LoginAsync(delegate(string url)
		{
			_loginTab = Tabs.NewTab(url);
		}, delegate
		{
			if (_loginTab != null && Tabs.Tabs.Contains(_loginTab))
			{
				Tabs.Close(_loginTab);
			}
			_loginTab = null;
			Activate();
		});
		if (err == null)
		{
			_settings.SyncEnabled = true;
			App.SaveSettings();
			await SyncNowAsync(restart: false, manual: true);
		}
		else if (err != "Вход отменён.")
		{
			System.Windows.MessageBox.Show(this, err, "LANLAVEX", MessageBoxButton.OK, MessageBoxImage.Warning);
		}
		Settings_Click(this, new RoutedEventArgs());
		return err;
	}

	/// <summary>
	/// Blocks the caller while pumping a nested dispatcher frame until the pending sync finishes or
	/// 4 s pass, whichever comes first. Nothing runs unless there are unsent changes and sync is
	/// enabled and signed in. Errors are swallowed.
	/// </summary>
	private void PushPendingSync()
	{
		if (_local == null || !_settings.SyncEnabled || !_syncDirty || !LanlavexAccount.Instance.SignedIn)
		{
			return;
		}
		try
		{
			Task<string> task = SyncNowAsync();
			DispatcherFrame frame = new DispatcherFrame();
			// The continuation runs on the thread pool and only ends the frame; the task's result
			// is not used.
			task.ContinueWith((Task<string> _) => frame.Continue = false, TaskScheduler.Default);
			DispatcherTimer limit = new DispatcherTimer
			{
				Interval = TimeSpan.FromSeconds(4.0)
			};
			limit.Tick += delegate
			{
				limit.Stop();
				frame.Continue = false;
			};
			limit.Start();
			Dispatcher.PushFrame(frame);
			limit.Stop();
		}
		catch
		{
		}
	}

	/// <summary>
	/// ShowAndPick returns the chosen URL, or null when nothing was picked.
	/// </summary>
	private void OtherDevices_Click(object sender, RoutedEventArgs e)
	{
		string text = new DevicesWindow(this).ShowAndPick();
		if (text != null)
		{
			OpenInNewTab(text);
		}
	}

	private void ShowUpdateBadge(Sellelix.Core.SystemIntegration.UpdateInfo info)
	{
		_update = info;
		UpdateBadge.Visibility = Visibility.Visible;
		UpdateMenuItem.Visibility = Visibility.Visible;
		UpdateMenuItem.Header = "Обновить SELLELIX до " + info.Version;
		LogoButton.ToolTip = "Доступно обновление " + info.Version;
	}

	/// <summary>
	/// Skips when no update source is set or an update is already running. Any found version shows
	/// the badge. With AutoUpdate at start it is downloaded and applied at once; otherwise an info
	/// bar asks.
	/// </summary>
	private async Task CheckForUpdatesAsync(bool atStart = false)
	{
		if (!string.IsNullOrWhiteSpace(_settings.UpdateUrl) && !_updating)
		{
			Sellelix.Core.SystemIntegration.UpdateInfo updateInfo = await Sellelix.Core.SystemIntegration.CheckUpdateAsync();
			Sellelix.Core.SystemIntegration.UpdateInfo info = updateInfo;
			App.SaveSettings();
			if (info != null)
			{
				ShowUpdateBadge(info);
				// With AutoUpdate on, the check at start downloads and applies the update without asking; a failed download falls back to the prompt.
				if (atStart && _settings.AutoUpdate && (_updateFile = await Sellelix.Core.SystemIntegration.DownloadUpdateAsync(info)) != null)
				{
					ApplyUpdateNow();
					return;
				}
				ShowInfo("Доступно обновление SELLELIX " + info.Version, ("Обновить", delegate
				{
					StartUpdateWithProgress(info);
				}), ("Позже", HideInfo));
			}
		}
	}

	/// <summary>
	/// The progress dialog does the download; the update is applied only if the dialog returns true
	/// with a non-empty file path.
	/// </summary>
	private void StartUpdateWithProgress(Sellelix.Core.SystemIntegration.UpdateInfo info)
	{
		if (_updating)
		{
			return;
		}
		UpdateProgressDialog updateProgressDialog = new UpdateProgressDialog(this, info);
		if (updateProgressDialog.ShowDialog() == true && !string.IsNullOrEmpty(updateProgressDialog.DownloadedFilePath))
		{
			_updateFile = updateProgressDialog.DownloadedFilePath;
			ApplyUpdateNow();
		}
	}

	/// <summary>
	/// _updating blocks a second launch, and the session is saved before the updater starts. If the
	/// launch fails the flag is reset so a later attempt can run.
	/// </summary>
	private void ApplyUpdateNow()
	{
		if (!_updating && _updateFile != null)
		{
			_updating = true;
			SaveSession();
			if (Sellelix.Core.SystemIntegration.LaunchUpdate(_updateFile))
			{
				ExitApp();
			}
			else
			{
				_updating = false;
			}
		}
	}

	private void Update_Click(object sender, RoutedEventArgs e)
	{
		if (_update != null)
		{
			StartUpdateWithProgress(_update);
		}
	}

	/// <summary>
	/// Returns the text shown for a manual check, and shows the same badge and info bar as the
	/// automatic check.
	/// </summary>
	private async Task<string?> CheckUpdateManualAsync()
	{
		if (string.IsNullOrWhiteSpace(_settings.UpdateUrl))
		{
			return "Источник обновлений не задан (UpdateUrl в файле настроек). Серверная часть пока не подключена.";
		}
		Sellelix.Core.SystemIntegration.UpdateInfo updateInfo = await Sellelix.Core.SystemIntegration.CheckUpdateAsync();
		Sellelix.Core.SystemIntegration.UpdateInfo info = updateInfo;
		App.SaveSettings();
		if (info == null)
		{
			return "У вас последняя версия.";
		}
		ShowUpdateBadge(info);
		ShowInfo("Доступно обновление SELLELIX " + info.Version, ("Обновить", delegate
		{
			StartUpdateWithProgress(info);
		}), ("Позже", HideInfo));
		return "Найдена версия " + info.Version + ". Нажмите на логотип или плашку сверху и выберите «Обновить».";
	}

	/// <summary>
	/// NaN position means no bounds were saved, and sizes under 400×300 are ignored. Bounds are
	/// used only if they overlap the virtual screen: a saved left of 3000 with width 1000 on a
	/// 0–1920 desktop does not overlap, so the default placement stays.
	/// </summary>
	private void ApplySavedBounds()
	{
		SellelixSettings settings = _settings;
		if (!double.IsNaN(settings.WindowLeft) && !double.IsNaN(settings.WindowTop) && !(settings.WindowWidth < 400.0) && !(settings.WindowHeight < 300.0))
		{
			Rect rect = new Rect(SystemParameters.VirtualScreenLeft, SystemParameters.VirtualScreenTop, SystemParameters.VirtualScreenWidth, SystemParameters.VirtualScreenHeight);
			Rect rect2 = new Rect(settings.WindowLeft, settings.WindowTop, settings.WindowWidth, settings.WindowHeight);
			if (rect.IntersectsWith(rect2))
			{
				base.WindowStartupLocation = WindowStartupLocation.Manual;
				base.Left = settings.WindowLeft;
				base.Top = settings.WindowTop;
				base.Width = settings.WindowWidth;
				base.Height = settings.WindowHeight;
				if (settings.WindowMaximized)
				{
					base.WindowState = WindowState.Maximized;
				}
			}
		}
	}

	/// <summary>
	/// RestoreBounds gives the normal-state rectangle, so a maximized window stores its unmaximized
	/// size plus the maximized flag. Full screen and minimized states are never recorded.
	/// </summary>
	private void RememberBounds()
	{
		if (!_isFullScreen && base.WindowState != WindowState.Minimized)
		{
			Rect restoreBounds = base.RestoreBounds;
			if (!(restoreBounds.Width < 400.0) && !(restoreBounds.Height < 300.0))
			{
				_settings.WindowLeft = restoreBounds.Left;
				_settings.WindowTop = restoreBounds.Top;
				_settings.WindowWidth = restoreBounds.Width;
				_settings.WindowHeight = restoreBounds.Height;
				_settings.WindowMaximized = base.WindowState == WindowState.Maximized;
			}
		}
	}

	/// <summary>
	/// Debounces session saves to 3 s after the last change. With no tabs nothing is scheduled, so
	/// this path never writes an empty tab list. Removing then adding the handler keeps exactly one
	/// subscription, and Stop/Start restarts the countdown.
	/// </summary>
	private void ScheduleSessionSave()
	{
		if (Tabs.Tabs.Count != 0)
		{
			if (_sessionTimer == null)
			{
				_sessionTimer = new DispatcherTimer
				{
					Interval = TimeSpan.FromSeconds(3.0)
				};
			}
			_sessionTimer.Tick -= SessionTimer_Tick;
			_sessionTimer.Tick += SessionTimer_Tick;
			_sessionTimer.Stop();
			_sessionTimer.Start();
		}
	}

	/// <summary>
	/// Captures the active tab's scroll position first so it is included in the save; a failed
	/// capture does not prevent saving.
	/// </summary>
	private async void SessionTimer_Tick(object? sender, EventArgs e)
	{
		_sessionTimer?.Stop();
		try
		{
			if (Tabs.Active != null)
			{
				await Tabs.Active.CaptureScrollAsync();
			}
		}
		catch
		{
		}
		SaveAllSessions();
	}

	private void SaveSession()
	{
		// Only the primary window's bounds are remembered; a secondary one would overwrite them.
		if (!_isSecondary)
		{
			RememberBounds();
		}
		SaveAllSessions();
	}
}
