using System;

namespace Win32.Shell
{
    //Declare all the event data with a class derived from EventArg
    /// <summary>
    /// The three fields mirror the arguments a Windows hook procedure receives.
    /// </summary>
    public class HookEventArgs : EventArgs
    {
        public int HookCode;
        public IntPtr wParam;
        public IntPtr lParam;
    }
}
