/*
 * Puts an icon in the Windows notification area with a dark context menu of four commands, and
 * turns each menu click into an event for the owner to handle. A left click on the icon raises the
 * same event as the first menu item. Balloon shows a short notice from the icon, and Dispose takes
 * the icon out of the notification area.
 */
namespace NorleTro.Services;

using System;
using System.Drawing;
using System.Windows.Forms;

/// <summary>Tálcaikon a launcher menüjével.</summary>
public sealed class Tray : IDisposable
{
    private readonly NotifyIcon _icon;
    private bool _disposed;

    public event Action? OpenRequested;
    public event Action? ConnectRequested;
    public event Action? PhotosRequested;
    public event Action? ExitRequested;

    public Tray()
    {
        Icon? icon = null;
        // Any failure is swallowed and icon stays null, so the icon set up below falls back to
        // SystemIcons.Application.
        try { icon = Icon.ExtractAssociatedIcon(Environment.ProcessPath!); } catch { }

        // Sötét menü saját színtáblával.
        var menu = new ContextMenuStrip
        {
            ShowImageMargin = false,
            BackColor = Color.FromArgb(25, 27, 31),
            ForeColor = Color.FromArgb(201, 202, 205),
            Renderer = new ToolStripProfessionalRenderer(new DarkColors()),
        };

        // Shown in bold because it is the same action as a left click on the icon.
        var open = new ToolStripMenuItem("Megnyitás") { Font = new Font("Segoe UI", 9, FontStyle.Bold) };
        open.Click += (_, _) => OpenRequested?.Invoke();

        var connect = new ToolStripMenuItem("Csatlakozás");
        connect.Click += (_, _) => ConnectRequested?.Invoke();

        var photos = new ToolStripMenuItem("Telefon képek");
        photos.Click += (_, _) => PhotosRequested?.Invoke();

        var exit = new ToolStripMenuItem("Kilépés");
        exit.Click += (_, _) => ExitRequested?.Invoke();

        menu.Items.Add(open);
        menu.Items.Add(connect);
        menu.Items.Add(photos);
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add(exit);

        _icon = new NotifyIcon
        {
            Icon = icon ?? SystemIcons.Application,
            Text = "dorneVia Launcher",
            ContextMenuStrip = menu,
            Visible = true,
        };
        // Only the left button is handled here; the right button is left to the ContextMenuStrip.
        _icon.MouseClick += (_, e) =>
        {
            if (e.Button == MouseButtons.Left)
                OpenRequested?.Invoke();
        };
    }

    public void Balloon(string title, string text)
    {
        _icon.BalloonTipTitle = title;
        _icon.BalloonTipText = text;
        _icon.BalloonTipIcon = ToolTipIcon.None;
        // The timeout is given in milliseconds.
        _icon.ShowBalloonTip(4000);
    }

    public void Dispose()
    {
        // The flag makes a second Dispose call do nothing, so the icon is never disposed twice.
        if (_disposed) return;
        _disposed = true;
        // The icon is hidden before it is disposed, so it leaves the notification area as part of
        // disposal.
        _icon.Visible = false;
        _icon.Dispose();
    }

    /// <summary>
    /// Colour table used by the menu's ToolStripProfessionalRenderer: Bg is the dark background
    /// used for the menu body and the image margin, and Hover is the lighter shade used for
    /// borders, separators and the highlighted item.
    /// </summary>
    private sealed class DarkColors : ProfessionalColorTable
    {
        private static readonly Color Bg = Color.FromArgb(25, 27, 31);
        private static readonly Color Hover = Color.FromArgb(52, 53, 62);

        public override Color ToolStripDropDownBackground => Bg;
        public override Color MenuBorder => Hover;
        public override Color MenuItemBorder => Hover;
        public override Color MenuItemSelected => Hover;
        public override Color ImageMarginGradientBegin => Bg;
        public override Color ImageMarginGradientMiddle => Bg;
        public override Color ImageMarginGradientEnd => Bg;
        public override Color SeparatorDark => Hover;
        public override Color SeparatorLight => Hover;
    }
}
