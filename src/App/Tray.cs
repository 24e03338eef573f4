/*
 * Puts Encore's icon in the system tray and turns the controller's shared menu model into a
 * WinForms context menu. The menu is rebuilt from AppController.BuildMenu each time it opens, so
 * labels and check marks follow the current settings and track. Left-clicking the icon opens the
 * hub. Balloon messages and icon-loading failures are logged rather than thrown.
 */
using System.Resources;
using System.Windows;
using WForms = System.Windows.Forms;

namespace Encore;

/// <summary>The system tray icon and its right-click menu.</summary>
public sealed class Tray : IDisposable
{
    private readonly WForms.NotifyIcon _icon;
    private readonly WForms.ContextMenuStrip _menu = new();
    private readonly AppController _app;

    public Tray(AppController app)
    {
        _app = app;
        _icon = new WForms.NotifyIcon
        {
            Icon = LoadIcon(),
            Text = "Encore",
            ContextMenuStrip = _menu,
            Visible = true,
        };
        // Only the left button is handled here; a right click is left to the attached
        // ContextMenuStrip.
        _icon.MouseClick += (_, e) =>
        {
            if (e.Button == WForms.MouseButtons.Left)
                _app.OpenHub();
        };
        // Rebuilding on every opening keeps the checked states current; Cancel is cleared so the
        // menu still opens even if the strip was empty when opening began.
        _menu.Opening += (_, e) => { Rebuild(); e.Cancel = false; };
        Rebuild();
    }

    public void ShowFirstRunTip()
    {
        try
        {
            _icon.ShowBalloonTip(8000, "Encore is running",
                "Click this icon next to the clock to open Encore. Right-click it for the menu.",
                WForms.ToolTipIcon.Info);
        }
        catch (Exception e)
        {
            Log.Write("tip", e);
        }
    }

    public void Notify(string title, string text)
    {
        try
        {
            _icon.ShowBalloonTip(6000, title, text, WForms.ToolTipIcon.None);
        }
        catch (Exception e)
        {
            Log.Write("notify", e);
        }
    }

    private static System.Drawing.Icon LoadIcon()
    {
        try
        {
            using var stream = typeof(Tray).Assembly.GetManifestResourceStream("Encore.ico");
            if (stream != null)
                return new System.Drawing.Icon(stream, new System.Drawing.Size(32, 32));
        }
        catch (Exception e)
        {
            Log.Write("tray icon", e);
        }
        // Falls back to the stock application icon when the embedded resource is missing or cannot
        // be read.
        return System.Drawing.SystemIcons.Application;
    }

    private void Rebuild()
    {
        _menu.Items.Clear();
        Fill(_menu.Items, _app.BuildMenu());
    }

    private static void Fill(WForms.ToolStripItemCollection target, List<MenuEntry> entries)
    {
        foreach (var entry in entries)
        {
            if (entry.Separator)
            {
                target.Add(new WForms.ToolStripSeparator());
                continue;
            }
            // A single & would become a mnemonic underline, so it is doubled; "Full (cover,
            // controls & lyrics)" then shows its ampersand.
            var item = new WForms.ToolStripMenuItem(entry.Text.Replace("&", "&&"))
            {
                Checked = entry.Checked,
                Enabled = entry.Enabled,
            };
            // An entry with children becomes a submenu, and any Action it carries is not wired to
            // a click.
            if (entry.Children != null)
            {
                Fill(item.DropDownItems, entry.Children);
            }
            else if (entry.Action != null)
            {
                var action = entry.Action;
                item.Click += (_, _) => action();
            }
            target.Add(item);
        }
    }

    public void Dispose()
    {
        // The icon is hidden before disposal so it leaves the tray at once.
        _icon.Visible = false;
        _icon.Dispose();
        _menu.Dispose();
    }
}
