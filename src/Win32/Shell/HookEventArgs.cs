using System;

namespace Win32.Shell
{
    //Declare all the event data with a class derived from EventArg
    public class HookEventArgs : EventArgs
    {
        /// <summary>
        /// The three fields mirror the arguments a Windows hook procedure receives.
        /// </summary>
        public int HookCode;
        public IntPtr wParam;
        public IntPtr lParam;
    }
}
