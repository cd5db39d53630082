/*
 * Unit tests for two AppEnvironment helpers: the Yes/No text for 0 and 1, with "--" for any other
 * tested value, and reading a null-terminated ANSI string from unmanaged memory.
 */
using System;
using System.Runtime.InteropServices;
using Xunit;

namespace OCUpdater.Tests
{
    public class AppEnvironmentTests
    {
        [Fact]
        public void IntToNiceBoolNamesOnlyZeroAndOne()
        {
            Assert.Equal("No", AppEnvironment.intToNiceBool(0));
            Assert.Equal("Yes", AppEnvironment.intToNiceBool(1));
            Assert.Equal("--", AppEnvironment.intToNiceBool(2));
        }

        [Fact]
        public unsafe void ReadAnsiStringReadsANativeBuffer()
        {
            // The buffer is on the unmanaged heap, so finally frees it even when the assertion
            // throws.
            IntPtr lBuffer = Marshal.StringToHGlobalAnsi("Operations");
            try
            {
                Assert.Equal("Operations", AppEnvironment.ReadAnsiString((sbyte*)lBuffer));
            }
            finally
            {
                Marshal.FreeHGlobal(lBuffer);
            }
        }
    }
}
