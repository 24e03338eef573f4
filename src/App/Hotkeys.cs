using System.Windows.Input;
using System.Windows.Interop;

namespace Encore;

/// <summary>
/// Global shortcuts, claimed from Windows on a hidden message window. Windows refuses a combination
/// that another program already holds, and Add says so.
/// </summary>
public sealed partial class Hotkeys : IDisposable
{
    private const int WM_HOTKEY = 0x0312;
    private const uint MOD_NOREPEAT = 0x4000;
    // HWND_MESSAGE as the parent makes a window that only receives messages.
    private readonly HwndSource _window = new(new HwndSourceParameters("Encore hotkeys") { ParentWindow = new nint(-3), WindowStyle = 0 });
    private readonly Dictionary<int, Action> _actions = [];

    public Hotkeys() => _window.AddHook(Hook);

    /// <summary>Claims a combination for an action. False when it cannot be read or Windows refuses it.</summary>
    public bool Add(string combo, Action action)
    {
        if (!Parse(combo, out var modifiers, out var key)) return false;
        // Ids restart after Clear, which has given every earlier one back.
        var id = _actions.Count + 1;
        if (!Native.RegisterHotKey(_window.Handle, id, modifiers | MOD_NOREPEAT, key)) return false;
        _actions[id] = action;
        return true;
    }

    /// <summary>Gives every claimed combination back to Windows.</summary>
    public void Clear()
    {
        foreach (var id in _actions.Keys) Native.UnregisterHotKey(_window.Handle, id);
        _actions.Clear();
    }

    public void Dispose()
    {
        Clear();
        _window.Dispose();
    }

    private nint Hook(nint hwnd, int msg, nint wParam, nint lParam, ref bool handled)
    {
        if (msg == WM_HOTKEY && _actions.TryGetValue((int)wParam, out var action))
        {
            handled = true;
            action();
        }
        return 0;
    }

    /// <summary>The shortcut a key press makes, as "Ctrl+Alt+M"; "" while only modifiers are down.</summary>
    public static string From(KeyEventArgs e)
    {
        // With Alt held the key arrives as Key.System, and the real one is in SystemKey.
        var key = e.Key == Key.System ? e.SystemKey : e.Key;
        if (key is Key.None or Key.LeftCtrl or Key.RightCtrl or Key.LeftAlt or Key.RightAlt
            or Key.LeftShift or Key.RightShift or Key.LWin or Key.RWin) return "";
        var name = Name((uint)KeyInterop.VirtualKeyFromKey(key));
        if (name.Length == 0) return "";
        var held = Keyboard.Modifiers;
        return (held.HasFlag(ModifierKeys.Control) ? "Ctrl+" : "") + (held.HasFlag(ModifierKeys.Alt) ? "Alt+" : "")
            + (held.HasFlag(ModifierKeys.Shift) ? "Shift+" : "") + (held.HasFlag(ModifierKeys.Windows) ? "Win+" : "") + name;
    }
}
