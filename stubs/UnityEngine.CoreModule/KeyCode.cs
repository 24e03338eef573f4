// Stand-in for the host (Unity): key names as a .cfg file may hold them.
namespace UnityEngine
{
    /// <summary>
    /// Members count up from 0 here, so, unlike the names, most numbers differ from Unity's
    /// KeyCode.
    /// </summary>
    public enum KeyCode
    {
        None, Backspace, Tab, Clear, Return, Pause, Escape, Space, Quote, Comma, Minus, Period, Slash,
        Alpha0, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9, Semicolon, Equals,
        LeftBracket, Backslash, RightBracket, BackQuote, A, B, C, D, E, F, G, H, I, J, K, L, M, N, O,
        P, Q, R, S, T, U, V, W, X, Y, Z, Delete, Keypad0, Keypad1, Keypad2, Keypad3, Keypad4, Keypad5,
        Keypad6, Keypad7, Keypad8, Keypad9, KeypadPeriod, KeypadDivide, KeypadMultiply, KeypadMinus,
        KeypadPlus, KeypadEnter, KeypadEquals, UpArrow, DownArrow, RightArrow, LeftArrow, Insert, Home,
        End, PageUp, PageDown, F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12, F13, F14, F15, Numlock,
        CapsLock, ScrollLock, RightShift, LeftShift, RightControl, LeftControl, RightAlt, LeftAlt, LeftCommand,
        RightCommand, Print, Menu, Mouse0, Mouse1, Mouse2, Mouse3, Mouse4, Mouse5, Mouse6
    }

    public enum ScaleMode { StretchToFill, ScaleAndCrop, ScaleToFit }
}
