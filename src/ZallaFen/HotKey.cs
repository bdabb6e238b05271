using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace ZallaFen
{
    [Flags]
    public enum KeyModifiers { None = 0, Alt = 1, Control = 2, Shift = 4, Windows = 8 }

    public class HotKeyEventArgs : EventArgs
    {
        public HotKeyEventArgs(Keys key, KeyModifiers modifiers)
        {
            Key = key;
            Modifiers = modifiers;
        }

        public Keys Key { get; private set; }
        public KeyModifiers Modifiers { get; private set; }
    }

    /// <summary>
    /// A global shortcut; its text form is e.g. Control+Shift+K
    /// </summary>
    public class HotKey
    {
        private static readonly KeyModifiers[] _modifierOrder = { KeyModifiers.Control, KeyModifiers.Alt, KeyModifiers.Shift, KeyModifiers.Windows };

        public HotKey(Keys key, KeyModifiers modifiers)
        {
            Key = key;
            Modifiers = modifiers;
        }

        public Keys Key { get; private set; }
        public KeyModifiers Modifiers { get; private set; }
        /// <summary>Tag of the command bar button that the shortcut runs</summary>
        public string ButtonTag { get; set; }
        /// <summary>0 while not registered</summary>
        public int HotKeyId { get; private set; }

        public static HotKey Parse(string sHotKey)
        {
            KeyModifiers modifiers = KeyModifiers.None;
            Keys key = Keys.None;
            foreach (string sPart in sHotKey.Split('+'))
            {
                KeyModifiers modifier;
                if (Enum.TryParse(sPart.Trim(), true, out modifier) && modifier != KeyModifiers.None)
                {
                    modifiers |= modifier;
                }
                else
                {
                    key = (Keys)Enum.Parse(typeof(Keys), sPart.Trim(), true);
                }
            }
            return new HotKey(key, modifiers);
        }

        public override string ToString()
        {
            List<string> lstParts = new List<string>();
            foreach (KeyModifiers modifier in _modifierOrder)
            {
                if ((Modifiers & modifier) != 0)
                {
                    lstParts.Add(modifier.ToString());
                }
            }
            lstParts.Add(Key.ToString());
            return string.Join("+", lstParts);
        }

        public void Register()
        {
            HotKeyId = HotKeyManager.RegisterHotKey(Key, Modifiers);
        }

        public void Unregister()
        {
            HotKeyManager.UnregisterHotKey(HotKeyId);
            HotKeyId = 0;
        }
    }

    /// <summary>
    /// Registers global shortcuts with Windows on a hidden message window; WM_HOTKEY raises HotKeyPressed
    /// </summary>
    public static class HotKeyManager
    {
        private const int WM_HOTKEY = 0x0312;
        private static MessageWindow _window;
        private static int _lastId = 0;

        [DllImport("user32.dll", SetLastError = true)]
        private static extern bool RegisterHotKey(IntPtr hWnd, int id, uint fsModifiers, uint vk);

        [DllImport("user32.dll", SetLastError = true)]
        private static extern bool UnregisterHotKey(IntPtr hWnd, int id);

        public static event EventHandler<HotKeyEventArgs> HotKeyPressed;

        public static int RegisterHotKey(Keys key, KeyModifiers modifiers)
        {
            if (_window == null)
            {
                _window = new MessageWindow();
            }
            int iId = ++_lastId;
            if (!RegisterHotKey(_window.Handle, iId, (uint)modifiers, (uint)key))
            {
                throw new InvalidOperationException("RegisterHotKey failed: " + new HotKey(key, modifiers).ToString());
            }
            return iId;
        }

        public static void UnregisterHotKey(int iId)
        {
            if (_window != null)
            {
                UnregisterHotKey(_window.Handle, iId);
            }
        }

        private class MessageWindow : NativeWindow
        {
            public MessageWindow()
            {
                CreateHandle(new CreateParams());
            }

            protected override void WndProc(ref Message m)
            {
                if (m.Msg == WM_HOTKEY)
                {
                    int iParam = (int)m.LParam;
                    HotKeyPressed?.Invoke(null, new HotKeyEventArgs((Keys)((iParam >> 16) & 0xFFFF), (KeyModifiers)(iParam & 0xFFFF)));
                }
                base.WndProc(ref m);
            }
        }
    }
}
