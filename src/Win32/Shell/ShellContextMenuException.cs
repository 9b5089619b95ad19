using System;

namespace Win32.Shell
{
    /// <summary>
    /// This excpetion is thrown if some error is encountered during the use of this class.
    /// </summary>
    public class ShellContextMenuException : Exception
    {
        /// <summary>
        /// Carries only a message; there is no constructor taking an inner exception.
        /// </summary>
        public ShellContextMenuException() : base() { }
        public ShellContextMenuException(string message) : base(message) { }
    }
}
