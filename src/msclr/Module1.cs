using System;
using System.Runtime.InteropServices;

namespace msclr
{
    internal static class Module1
    {
        /// <summary>
        /// Releases a native buffer of the interop holders; they live in HGlobal memory, and a
        /// null pointer frees nothing.
        /// </summary>
        public static unsafe void ahr(void* ptr)
        {
            Marshal.FreeHGlobal((IntPtr)ptr);
        }
    }
}
