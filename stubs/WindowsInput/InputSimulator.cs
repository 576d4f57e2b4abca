// Stand-in for the outside InputSimulator library (namespace WindowsInput), which no package
// registry serves here. Own code with only what CyteRo calls: RecipeEditPage checks whether Ctrl
// or 0 is still held and types Ctrl+V to paste the degree sign. Works through user32 on Windows.
using System;
using System.Runtime.InteropServices;

namespace WindowsInput
{
    /// <summary>
    /// Virtual-key codes of the keys CyteRo reads or types (values from the Windows key code table).
    /// </summary>
    public enum VirtualKeyCode : byte
    {
        CONTROL = 0x11,
        VK_0 = 0x30,
        VK_V = 0x56
    }

    /// <summary>
    /// Reads the physical key state and types keys as if the user pressed them.
    /// </summary>
    public static class InputSimulator
    {
        private const uint KEYEVENTF_KEYUP = 0x0002;

        [DllImport("user32.dll")]
        private static extern short GetAsyncKeyState(int vKey);

        [DllImport("user32.dll")]
        private static extern void keybd_event(byte bVk, byte bScan, uint dwFlags, UIntPtr dwExtraInfo);

        /// <summary>
        /// True while the key is held down right now (high bit of the async key state).
        /// </summary>
        public static bool IsKeyDown(VirtualKeyCode key)
        {
            return (GetAsyncKeyState((int)key) & 0x8000) != 0;
        }

        /// <summary>
        /// Presses the modifier, presses and releases the key, then releases the modifier.
        /// </summary>
        public static void SimulateModifiedKeyStroke(VirtualKeyCode modifier, VirtualKeyCode key)
        {
            Send(modifier, 0);
            Send(key, 0);
            Send(key, KEYEVENTF_KEYUP);
            Send(modifier, KEYEVENTF_KEYUP);
        }

        private static void Send(VirtualKeyCode key, uint flags)
        {
            keybd_event((byte)key, 0, flags, UIntPtr.Zero);
        }
    }
}
