/*
 * Builds a password manager dialog entirely in code on top of a PasswordVault, styled from
 * application resources. The search box re-runs Render on each keystroke, and Render rebuilds the
 * whole card list from the vault, filtered and sorted. Card actions that change what is shown call
 * Render again, so the view follows the vault. Revealed passwords are tracked by entry Id in a set
 * that outlives each rebuild. CSV import and export go through file dialogs, and outcomes and
 * errors appear in a status line instead of message boxes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using Microsoft.Win32;
using Sellelix.Core;

namespace Sellelix.UI;

public sealed class PasswordsWindow : Window
{
    private readonly PasswordVault _vault;
    private readonly TextBox _search;
    private readonly TextBlock _status;

    /// <summary>
    /// Resource lookups by key. FindResource throws if the key is missing, and the cast fails if
    /// the resource is of another type.
    /// </summary>
    private static Brush B(string key) => (Brush)Application.Current.FindResource(key);
    private static Style St(string key) => (Style)Application.Current.FindResource(key);

    private readonly StackPanel _list = new StackPanel();
    /// <summary>
    /// Ids of entries whose password is currently shown, kept across Render calls so that
    /// re-filtering does not hide them again.
    /// </summary>
    private readonly HashSet<string> _shown = new HashSet<string>();

    public PasswordsWindow(Window owner, PasswordVault vault)
    {
        _vault = vault;
        Title = "Пароли";
        Owner = owner;
        Width = 640;
        Height = 560;
        MinWidth = 520;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        ShowInTaskbar = false;
        Background = B("BgBrush");
        Foreground = B("TextBrush");
        FontFamily = (FontFamily)Application.Current.FindResource("UiFont");
        FontSize = 13;
        // Applied once the window handle exists, which is only from SourceInitialized on.
        SourceInitialized += (_, _) => Native.DarkTitleBar(new WindowInteropHelper(this).Handle);

        _search = new TextBox
        {
            Height = 34,
            Padding = new Thickness(12, 0, 12, 0),
            VerticalContentAlignment = VerticalAlignment.Center,
            Background = B("ToolbarBrush"),
            Foreground = B("TextBrush"),
            CaretBrush = B("TextBrush"),
            BorderBrush = B("Line3Brush"),
            SelectionBrush = B("GoldBrush"),
            Margin = new Thickness(0, 12, 0, 12),
        };
        // Every text change rebuilds the list, so filtering is live and needs no search button.
        _search.TextChanged += (_, _) => Render();

        _status = new TextBlock
        {
            Foreground = B("DimBrush"),
            FontSize = 12,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 10, 0, 0),
        };

        var importButton = new Button
        {
            Content = "Импорт из CSV…",
            Style = St("SoftButton"),
            Padding = new Thickness(14, 0, 14, 0),
            Margin = new Thickness(0, 0, 8, 0),
        };
        importButton.Click += (_, _) => ImportCsv();

        var exportButton = new Button
        {
            Content = "Экспорт в CSV…",
            Style = St("SoftButton"),
            Padding = new Thickness(14, 0, 14, 0),
        };
        exportButton.Click += (_, _) => ExportCsv();

        var buttons = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 12, 0, 0) };
        buttons.Children.Add(importButton);
        buttons.Children.Add(exportButton);

        var top = new StackPanel();
        top.Children.Add(new TextBlock
        {
            Text = "Пароли",
            FontFamily = (FontFamily)Application.Current.FindResource("DisplayFont"),
            FontSize = 22,
            FontWeight = FontWeights.Bold,
        });
        top.Children.Add(new TextBlock
        {
            Text = "SELLELIX сама ловит вход на сайте, предлагает сохранить пароль и подставляет его при следующем визите. Пароли зашифрованы ключом вашей учётной записи Windows.",
            Foreground = B("DimBrush"),
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 4, 0, 0),
        });
        top.Children.Add(_search);

        var bottom = new StackPanel();
        bottom.Children.Add(buttons);
        bottom.Children.Add(_status);

        // Top and bottom are docked before the scroll viewer is added last. As the last child it
        // fills the remaining space, so only the list scrolls.
        var root = new DockPanel { Margin = new Thickness(24, 20, 24, 20) };
        DockPanel.SetDock(top, Dock.Top);
        DockPanel.SetDock(bottom, Dock.Bottom);
        root.Children.Add(top);
        root.Children.Add(bottom);
        root.Children.Add(new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = _list });
        Content = root;

        // The first render waits for Loaded, so the list appears with the window and the search
        // box gets focus.
        Loaded += (_, _) =>
        {
            Render();
            _search.Focus();
        };
    }

    private void Render()
    {
        // The list is always rebuilt from scratch rather than updated in place.
        _list.Children.Clear();
        // An empty trimmed query matches every entry. Otherwise the host or the username must
        // contain it, ignoring case; for example, "Mail" matches a host containing "mail".
        var query = _search.Text.Trim();
        var entries = _vault.Items
            .Where(e => query.Length == 0
                        || e.Host.Contains(query, StringComparison.OrdinalIgnoreCase)
                        || e.Username.Contains(query, StringComparison.OrdinalIgnoreCase))
            .OrderBy(e => e.Host)
            .ThenBy(e => e.Username)
            .ToList();

        // There are two empty states: an empty vault gets a hint on how passwords get saved, and a
        // non-empty vault with no match gets a "nothing found" line.
        if (entries.Count == 0)
        {
            _list.Children.Add(new TextBlock
            {
                Text = _vault.Items.Count == 0
                    ? "Паролей пока нет. Войдите на любом сайте, и SELLELIX предложит сохранить пароль."
                    : "Ничего не найдено.",
                Foreground = B("DimBrush"),
                Margin = new Thickness(0, 8, 0, 0),
                TextWrapping = TextWrapping.Wrap,
            });
        }

        foreach (var entry in entries)
        {
            var e = entry;
            var card = new Border
            {
                CornerRadius = new CornerRadius(10),
                Padding = new Thickness(12, 8, 8, 8),
                Margin = new Thickness(0, 2, 0, 2),
                Background = B("ToolbarBrush"),
            };

            var grid = new Grid();
            // A star column holds the text and an auto column holds the buttons, so long hosts and
            // usernames are cut with an ellipsis while the buttons keep their size.
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            var info = new StackPanel();
            info.Children.Add(new TextBlock { Text = e.Host, FontWeight = FontWeights.Medium, TextTrimming = TextTrimming.CharacterEllipsis });
            info.Children.Add(new TextBlock
            {
                Text = e.Username.Length == 0 ? "(без имени)" : e.Username,
                Foreground = B("MutedBrush"),
                FontSize = 12,
                TextTrimming = TextTrimming.CharacterEllipsis,
            });
            // The real password is fetched from the vault only for entries whose Id is in the
            // shown set. All others get the same fixed mask, whatever the password's length.
            info.Children.Add(new TextBlock
            {
                Text = _shown.Contains(e.Id) ? _vault.Reveal(e) : "••••••••••",
                Foreground = B("DimBrush"),
                FontSize = 12,
                Margin = new Thickness(0, 2, 0, 0),
                FontFamily = new FontFamily("Consolas"),
            });
            grid.Children.Add(info);

            var actions = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
            Grid.SetColumn(actions, 1);
            actions.Children.Add(MakeButton(_shown.Contains(e.Id) ? "Скрыть" : "Показать", () =>
            {
                // Remove returns false when the Id was absent, and the Id is then added, so one
                // button toggles visibility. Render then refreshes both the label and the text.
                if (!_shown.Remove(e.Id))
                    _shown.Add(e.Id);
                Render();
            }));
            actions.Children.Add(MakeButton("Копировать", () =>
            {
                try
                {
                    // The password is revealed on demand for the copy, and any clipboard failure
                    // is reported in the status line.
                    Clipboard.SetText(_vault.Reveal(e));
                    _status.Text = "Пароль для " + e.Host + " скопирован. Буфер обмена лучше очистить после вставки.";
                }
                catch
                {
                    _status.Text = "Не удалось скопировать.";
                }
            }));
            actions.Children.Add(MakeButton("Удалить", () =>
            {
                // Deletion happens only after confirmation, and the list is re-rendered so the
                // card disappears.
                if (Dialogs.Confirm(this, "Удалить пароль", $"Удалить пароль для {e.Host} ({e.Username})?", "Удалить", "Отмена"))
                {
                    _vault.Remove(e);
                    Render();
                }
            }));
            grid.Children.Add(actions);

            card.Child = grid;
            _list.Children.Add(card);
        }
    }

    /// <summary>
    /// Wraps a parameterless action as a Click handler, so each card's buttons act on their own
    /// entry through a closure.
    /// </summary>
    private static Button MakeButton(string text, Action click)
    {
        var button = new Button
        {
            Content = text,
            Style = St("SoftButton"),
            Padding = new Thickness(10, 0, 10, 0),
            Height = 28,
            Margin = new Thickness(4, 0, 0, 0),
            FontSize = 12,
        };
        button.Click += (_, _) => click();
        return button;
    }

    private void ImportCsv()
    {
        var dialog = new OpenFileDialog { Filter = "Пароли CSV (*.csv)|*.csv" };
        // A cancelled or closed dialog returns without touching the vault or the status line.
        if (dialog.ShowDialog(this) != true) return;
        try
        {
            // Render runs only after a successful import. On failure the exception message goes to
            // the status line and the list is left as it was.
            int added = _vault.ImportCsv(dialog.FileName);
            _status.Text = $"Добавлено паролей: {added}. Файл CSV хранит пароли открытым текстом: удалите его после импорта.";
            Render();
        }
        catch (Exception ex)
        {
            _status.Text = "Не удалось прочитать файл: " + ex.Message;
        }
    }

    private void ExportCsv()
    {
        // Consent is asked before the file dialog, so declining never opens it.
        if (!Dialogs.Confirm(this, "Экспорт паролей",
                "Файл CSV будет содержать все пароли открытым текстом. Сохраняйте его только в надёжном месте и удалите после использования.",
                "Экспортировать", "Отмена"))
            return;

        var dialog = new SaveFileDialog
        {
            FileName = "sellelix-passwords.csv",
            Filter = "Пароли CSV (*.csv)|*.csv",
        };
        if (dialog.ShowDialog(this) != true) return;
        try
        {
            // Export failures are caught and their message is shown in the status line.
            _vault.ExportCsv(dialog.FileName);
            _status.Text = "Сохранено. Не забудьте удалить файл после использования.";
        }
        catch (Exception ex)
        {
            _status.Text = "Не удалось сохранить: " + ex.Message;
        }
    }
}
