using System;
using System.Runtime.InteropServices;

namespace SmartClipboardBRIVERIA
{
    public static class Win32
    {
        public const int INPUT_KEYBOARD = 1;
        public const uint SPI_SETCURSORS = 0x0057;
        public const uint SPIF_UPDATEINIFILE = 0x01;
        public const uint SPIF_SENDCHANGE = 0x02;
        public const int WM_CLIPBOARDUPDATE = 0x031D;

        public enum VirtualKeyShort : ushort
        {
            CONTROL = 0x11,
            KEY_V = 0x56,
        }

        [Flags]
        public enum KEYEVENTF : uint
        {
            KEYUP = 0x0002,
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct KEYBDINPUT
        {
            public ushort wVk;
            public ushort wScan;
            public uint dwFlags;
            public uint time;
            public IntPtr dwExtraInfo;
        }

        /// <summary>
        /// The native INPUT: its union's largest member, MOUSEINPUT, is 8 bytes longer than
        /// KEYBDINPUT on both 32- and 64-bit Windows, and SendInput refuses any other size.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct INPUT
        {
            public uint type;
            public KEYBDINPUT ki;
            private uint _mouseInputTail1;
            private uint _mouseInputTail2;
        }

        [DllImport("user32.dll", SetLastError = true)]
        public static extern uint SendInput(uint nInputs, INPUT[] pInputs, int cbSize);

        [DllImport("user32.dll", SetLastError = true)]
        public static extern bool SystemParametersInfo(uint uiAction, uint uiParam, string pvParam, uint fWinIni);

        [DllImport("user32.dll")]
        public static extern bool PostMessage(int hWnd, uint Msg, int wParam, int lParam);

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        public static extern IntPtr FindWindow(string lpClassName, string lpWindowName);

        [DllImport("user32.dll", SetLastError = true)]
        public static extern bool AddClipboardFormatListener(IntPtr hwnd);
    }

    public static class Common
    {
        /// <summary>The cursor file that Util.changeCursor sets for the arrow and the I-beam.</summary>
        public static readonly string ChangedCurLocation = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "changed.cur");
    }

    public enum EResoueceType
    {
        Small,
        Normal,
        Large,
    }
}
