/*
 * Shows the resource-budget panel, where a slider or one of three presets sets the memory budget
 * in MB and a second slider sets the minutes before tabs sleep. Five switch rules are built in
 * code and bound to settings flags through getter and setter delegates. Rule switches save
 * settings on every click, while slider changes update the settings object and are saved when the
 * window closes. The window subscribes to the governor for game and mode changes, keeps the system
 * monitor sampling while open, and undoes both when it closes.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using Sellelix.Core;

namespace Sellelix.UI;

public partial class BudgetWindow : Window
{
    private readonly SellelixSettings _settings;
    /// <summary>
    /// False until the constructor has set both sliders; slider changes before that, including
    /// those fired during InitializeComponent, must not overwrite the settings.
    /// </summary>
    bool _ready;

    /// <summary>
    /// Budget in MB and label for each preset button, in the same order as the buttons collected in
    /// Refresh.
    /// </summary>
    static readonly (int, string)[] Presets = { (200, "Минимум"), (400, "Баланс"), (800, "Со стримом") };

    public BudgetWindow(SellelixSettings settings, ResourceGovernor governor, TabManager tabs)
    {
        InitializeComponent();
        _settings = settings;
        Governor = governor;
        Tabs = tabs;
        // Lets the window's bindings resolve against its own properties such as Governor, Monitor
        // and Tabs.
        DataContext = this;

        // The dark title bar needs the native window handle, which exists only from
        // SourceInitialized on.
        SourceInitialized += (_, _) => Native.DarkTitleBar(new WindowInteropHelper(this).Handle);

        // make certain the meter is sampling; RAM and CPU are shown here
        SystemMonitor.Instance.Acquire();

        governor.PropertyChanged += Governor_PropertyChanged;
        Closed += (_, _) =>
        {
            // Pairs with the Acquire above; unsubscribing from the governor stops it holding this
            // closed window.
            SystemMonitor.Instance.Release();
            governor.PropertyChanged -= Governor_PropertyChanged;
            // Slider changes are not saved as they happen, so closing the window is what persists
            // them.
            App.SaveSettings();
        };

        BuildRules();
        BudgetSlider.Value = settings.BudgetMb;
        SleepSlider.Value = settings.SleepAfterMinutes;
        _ready = true;
        Refresh();
        UpdateMode();
    }

    public ResourceGovernor Governor { get; }
    public SystemMonitor Monitor => SystemMonitor.Instance;
    public Action? OnNotGame { get; set; }
    void NotGame_Click(object sender, RoutedEventArgs e) => OnNotGame?.Invoke();
    public TabManager Tabs { get; }

    void BuildRules()
    {
        AddRule("Свёрнут — значит спит", "Когда окно скрыто, работают только вкладки со звуком.",
            () => _settings.SleepWhenMinimized, v => _settings.SleepWhenMinimized = v);
        AddRule("Процессор сначала игре", "SELLELIX понижает приоритет своих процессов, пока идёт игра.",
            () => _settings.GamePriority, v => _settings.GamePriority = v);
        AddRule("Режим эффективности Windows", "Фоновые процессы браузера работают на пониженной частоте. Нужна Windows 11.",
            () => _settings.EfficiencyMode, v => _settings.EfficiencyMode = v);
        AddRule("Придерживать загрузки", "Скачивание ждёт конца игры, чтобы не поднимать пинг.",
            () => _settings.HoldDownloadsInGame, v => _settings.HoldDownloadsInGame = v);
        AddRule("Находить игры сам", "Любое приложение на весь экран считается игрой, кроме видеоплееров и браузеров.",
            () => _settings.AutoDetectFullscreen, v => _settings.AutoDetectFullscreen = v);
    }

    void AddRule(string title, string hint, Func<bool> get, Action<bool> set)
    {
        var panel = new StackPanel();
        panel.Children.Add(new TextBlock { Text = title, FontWeight = FontWeights.Medium, Foreground = (System.Windows.Media.Brush)FindResource("TextBrush") });
        panel.Children.Add(new TextBlock
        {
            Text = hint, FontSize = 13, Foreground = (System.Windows.Media.Brush)FindResource("DimBrush"),
            TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 3, 0, 0),
        });
        var box = new CheckBox
        {
            Style = (Style)FindResource("Switch"),
            Content = panel,
            IsChecked = get(),
            Padding = new Thickness(0),
            Margin = new Thickness(0, 14, 0, 14),
        };
        box.Click += (_, _) => { set(box.IsChecked == true); App.SaveSettings(); };
        Rules.Children.Add(box);
        Rules.Children.Add(new Border { Height = 1, Background = (System.Windows.Media.Brush)FindResource("LineBrush") });
    }

    void Preset_Click(object sender, RoutedEventArgs e)
    {
        if (sender is Button b && int.TryParse(b.Tag?.ToString(), out var mb))
            BudgetSlider.Value = mb;
    }

    void BudgetSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        if (!_ready) return;
        // The cast truncates, so a slider value of 399.7 is stored as 399 and no preset is
        // highlighted.
        _settings.BudgetMb = (int)BudgetSlider.Value;
        Governor.BudgetChanged();
        Refresh();
    }

    void SleepSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        if (!_ready) return;
        _settings.SleepAfterMinutes = (int)SleepSlider.Value;
        Refresh();
    }

    async void SleepAll_Click(object sender, RoutedEventArgs e)
    {
        // ToList takes a snapshot so the tab list may change while tabs are put to sleep one after
        // another.
        foreach (var t in Tabs.Tabs.ToList())
            await t.SleepAsync();
    }

    void Governor_PropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (e.PropertyName is "IsEconomy" or "GameName") UpdateMode();
    }

    void Refresh()
    {
        var mb = _settings.BudgetMb;
        BigNumber.Text = mb.ToString();
        SleepAfterText.Text = $"{_settings.SleepAfterMinutes} мин";

        // Thresholds: 250 or less gives the single-tab hint, 251 to 699 the middle one, 700 and up
        // the stream hint; the 400 preset falls in the middle band.
        Hint.Text = mb <= 250
            ? "Только открытая вкладка. Остальные спят, стрим придётся смотреть без окна в углу."
            : mb < 700
                ? "Открытая вкладка и окно стрима работают, остальные спят и почти не занимают память."
                : "Хватит на стрим, голосовой чат и пару живых вкладок. Игре всё равно достанется больше.";

        var btns = new[] { PresetMin, PresetBalance, PresetStream };
        for (var i = 0; i < 3; i++)
        {
            // A preset is highlighted only when the budget equals its value exactly.
            var active = Presets[i].Item1 == mb;
            var b = btns[i];
            b.Style = (Style)FindResource(active ? "GoldButton" : "PillButton");
            b.BorderBrush = System.Windows.Media.Brushes.Transparent;
            b.HorizontalContentAlignment = HorizontalAlignment.Left;
            var stack = new StackPanel { HorizontalAlignment = HorizontalAlignment.Left };
            stack.Children.Add(new TextBlock { Text = Presets[i].Item2, FontWeight = active ? FontWeights.Bold : FontWeights.SemiBold });
            stack.Children.Add(new TextBlock
            {
                Text = $"{Presets[i].Item1} МБ", FontSize = 13,
                FontWeight = FontWeights.Normal, Opacity = active ? 1 : 0.7,
            });
            b.Content = stack;
        }
    }

    void UpdateMode()
    {
        NotGameButton.Visibility = Governor.IsGaming ? Visibility.Visible : Visibility.Collapsed;
        // Gaming takes precedence, so a minimized window during a game still shows the game text.
        ModeText.Text = Governor.IsGaming
            ? $"Идёт игра: {Governor.GameName}. Экономия включена."
            : Governor.IsMinimized
                ? "Окно свёрнуто. Экономия включена."
                : $"Обычный режим. Бюджет {_settings.BudgetMb} МБ включится во время игры.";
    }
}
