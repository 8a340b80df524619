/*
 * Puts an icon in the notification area whose right-click menu runs the four callbacks passed to
 * the constructor. A left click on the icon runs the show callback. The menu is drawn with a dark
 * color table. Notify and SetTooltip clip their text before handing it to the icon, and Dispose
 * hides the icon before releasing it.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace Sellelix.Core;

/// <summary>Tray icon with a small menu and balloon notifications.</summary>
public sealed class TrayService : IDisposable
{
    /// <summary>
    /// Bg is shared by the dropdown background and the image margin, and Hover by every
    /// selected-item color and border, so a selected item draws as one flat block.
    /// </summary>
    private static readonly Color Bg = Color.FromArgb(25, 25, 18);
    private static readonly Color Hover = Color.FromArgb(36, 36, 26);

    /// <summary>The default color table has no dark variant.</summary>
    private sealed class DarkColors : ProfessionalColorTable
    {
        public override Color ToolStripDropDownBackground => Bg;
        public override Color MenuItemSelected => Hover;
        public override Color MenuItemSelectedGradientBegin => Hover;
        public override Color MenuItemSelectedGradientEnd => Hover;
        public override Color MenuItemBorder => Hover;
        public override Color MenuBorder => Color.FromArgb(46, 46, 34);
        public override Color SeparatorDark => Color.FromArgb(46, 46, 34);
        public override Color ImageMarginGradientBegin => Bg;
        public override Color ImageMarginGradientMiddle => Bg;
        public override Color ImageMarginGradientEnd => Bg;
    }

    private readonly NotifyIcon _icon;

    public event EventHandler? BalloonClicked;

    public TrayService(Action show, Action newTab, Action overlay, Action exit)
    {
        var menu = new ContextMenuStrip
        {
            BackColor = Color.FromArgb(25, 25, 18),
            ForeColor = Color.FromArgb(245, 240, 223),
            ShowImageMargin = false,
            Renderer = new ToolStripProfessionalRenderer(new DarkColors())
        };

        menu.Items.Add("Открыть SELLELIX", null, (_, _) => show());
        menu.Items.Add("Новая вкладка", null, (_, _) => newTab());
        menu.Items.Add("Оверлей (Alt+E)", null, (_, _) => overlay());
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add("Выход", null, (_, _) => exit());

        // If the embedded icon can't be read, the exception is swallowed and the generic
        // application icon is used instead.
        Icon? icon = null;
        try
        {
            var sri = System.Windows.Application.GetResourceStream(new Uri("pack://application:,,,/Assets/sellelix.ico"));
            if (sri != null) icon = new Icon(sri.Stream);
        }
        catch { }

        _icon = new NotifyIcon
        {
            Icon = icon ?? SystemIcons.Application,
            Text = "SELLELIX",
            ContextMenuStrip = menu,
            Visible = true
        };
        _icon.BalloonTipClicked += (_, _) => BalloonClicked?.Invoke(this, EventArgs.Empty);
        _icon.MouseClick += (_, e) => { if (e.Button == MouseButtons.Left) show(); };
    }

    public void Notify(string title, string text)
    {
        // The title is cut to 60 characters and the text to 200, so a 250-character text shows
        // only its first 200. Empty text is replaced by a single space.
        _icon.ShowBalloonTip(6000, title.Length > 60 ? title[..60] : title,
                             text.Length == 0 ? " " : text.Length > 200 ? text[..200] : text,
                             ToolTipIcon.None);
    }

    /// <summary>
    /// Longer tooltips are cut to 63 characters, so a 70-character string shows its first 63.
    /// </summary>
    public void SetTooltip(string text) => _icon.Text = text.Length > 63 ? text[..63] : text;

    public void Dispose()
    {
        // The icon is hidden first so it leaves the notification area before the object is
        // released.
        _icon.Visible = false;
        _icon.Dispose();
    }
}
