/*
 * Keeps a tray icon whose menu and clicks raise the OpenRequested, ToggleBoostRequested and
 * QuitRequested events, leaving the actual work to whoever subscribes. SetStatus updates the
 * tooltip and switches the boost item's label between pause and resume. The menu is drawn with a
 * dark palette from DarkColors. Dispose hides the icon before disposing it.
 */
using System;
using System.Drawing;
using System.Windows;
using System.Windows.Forms;
using System.Windows.Resources;

namespace ColorTuner;

// System-tray presence so the app (and the boost) stay alive when the window is closed.
internal sealed class TrayIcon : IDisposable
{
    private readonly NotifyIcon _icon;
    private readonly ToolStripMenuItem _boostItem;
    public event Action? OpenRequested, ToggleBoostRequested, QuitRequested;

    public TrayIcon()
    {
        // The background here matches the Bg colour in DarkColors, so the menu body and the
        // renderer's surfaces look the same.
        var menu = new ContextMenuStrip
        {
            Renderer = new ToolStripProfessionalRenderer(new DarkColors()),
            ShowImageMargin = false,
            BackColor = Color.FromArgb(28, 24, 44),
            ForeColor = Color.White,
            Font = new System.Drawing.Font("Segoe UI", 9.5f)
        };
        menu.Items.Add(new ToolStripMenuItem("Open ColorTuner", null, (_, _) => OpenRequested?.Invoke())
        {
            Font = new System.Drawing.Font("Segoe UI", 9.5f, System.Drawing.FontStyle.Bold)
        });
        // Kept in a field so SetStatus can relabel it later.
        _boostItem = new ToolStripMenuItem("Pause boost", null, (_, _) => ToggleBoostRequested?.Invoke());
        menu.Items.Add(_boostItem);
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add(new ToolStripMenuItem("Quit ColorTuner", null, (_, _) => QuitRequested?.Invoke()));
        // Applies white text and padding to every item added above, the separator included. Items
        // added later would not receive this styling.
        foreach (ToolStripItem it in menu.Items) { it.ForeColor = Color.White; it.Padding = new Padding(6, 4, 6, 4); }

        _icon = new NotifyIcon { Icon = LoadIcon(), Text = "ColorTuner", Visible = true, ContextMenuStrip = menu };
        // Only a left click opens the window. A right click shows the context menu.
        _icon.MouseClick += (_, e) => { if (e.Button == MouseButtons.Left) OpenRequested?.Invoke(); };
        _icon.BalloonTipClicked += (_, _) => OpenRequested?.Invoke();
    }

    public void SetStatus(string text, bool boostOn)
    {
        var t = $"ColorTuner · {text}";
        // "ColorTuner · " is 13 characters long, so any status text beyond 50 characters is cut
        // off at 63 in total.
        _icon.Text = t.Length > 63 ? t.Substring(0, 63) : t;
        _boostItem.Text = boostOn ? "Pause boost" : "Resume boost";
    }

    public void ShowTrialEnded(int percent) => _icon.ShowBalloonTip(8000, "Your ColorTuner free hour is over",
        $"Your colours are back to normal. Get ColorTuner with {percent}% off for the next 24 hours.", ToolTipIcon.None);

    public void ShowHint() => _icon.ShowBalloonTip(4000, "ColorTuner is still running",
        "It keeps your game looks active from here. Right-click this icon to quit.", ToolTipIcon.None);

    private static Icon LoadIcon()
    {
        try
        {
            var res = System.Windows.Application.GetResourceStream(new Uri("pack://application:,,,/Assets/ColorTuner.ico"));
            // Loads the icon from the application's pack resource at the system small-icon size.
            if (res != null) using (res.Stream) return new Icon(res.Stream, SystemInformation.SmallIconSize);
        }
        catch { }
        // Reached when the resource is missing or loading throws, so the tray still has an icon.
        return SystemIcons.Application;
    }

    public void Dispose() { _icon.Visible = false; _icon.Dispose(); }

    /// <summary>
    /// Overrides the professional colour table so the drop-down, image margin, hover, borders and
    /// separators all use the three palette colours.
    /// </summary>
    private sealed class DarkColors : ProfessionalColorTable
    {
        private static readonly Color Bg = Color.FromArgb(28, 24, 44), Hover = Color.FromArgb(62, 52, 98), Line = Color.FromArgb(70, 62, 104);
        public override Color ToolStripDropDownBackground => Bg;
        public override Color ImageMarginGradientBegin => Bg;
        public override Color ImageMarginGradientMiddle => Bg;
        public override Color ImageMarginGradientEnd => Bg;
        public override Color MenuBorder => Line;
        public override Color MenuItemBorder => Hover;
        public override Color MenuItemSelected => Hover;
        public override Color MenuItemSelectedGradientBegin => Hover;
        public override Color MenuItemSelectedGradientEnd => Hover;
        public override Color SeparatorDark => Line;
        public override Color SeparatorLight => Bg;
    }
}
