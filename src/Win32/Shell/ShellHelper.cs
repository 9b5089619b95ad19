/*
 * Splits a pointer-sized value into its high and low 16-bit words, as Windows packs two values
 * into one message parameter; 0x00050003 gives HiWord 5 and LoWord 3.
 */
using System;

namespace Win32.Shell
{
    internal static class ShellHelper
    {
        #region WordAPIs
        //返回的值为32位时，hiword和loword都没有做处理
        //用32位可能会溢出，最后处理的方式是hiword（返回的值）右移16，并将高16清零
        public static UInt32 HiWord(IntPtr ptr)
        {
            if ((((UInt32)ptr) & 0x80000000) == 0x80000000)
                return (((UInt32)ptr) >> 16);
            else
                return (((UInt32)ptr) >> 16) & 0xffff;
        }

        //与hiword相反，其实就是去除33-16位的数，直接返回16-1(16位)的数
        public static UInt32 LoWord(IntPtr ptr)
        {
            return (((UInt32)ptr) & 0xffff);
        }

        #endregion
    }
}
