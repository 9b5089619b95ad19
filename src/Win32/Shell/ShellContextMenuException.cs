using System;

namespace Win32.Shell
{
    /// <summary>
    /// This exception is thrown if some error is encountered during the use of this class.
    /// It carries only a message; there is no constructor taking an inner exception.
    /// </summary>
    public class ShellContextMenuException : Exception
    {
        public ShellContextMenuException() : base() { }
        public ShellContextMenuException(string message) : base(message) { }
    }
}
