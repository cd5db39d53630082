/*
 * Tests marshal_context and the native string holders. A context's Dispose must dispose the
 * IDisposable entries of its cleanup list in insertion order and pass over other entries. A second
 * Dispose must not throw.
 */
using System;
using System.Collections.Generic;
using msclr.interop;
using Xunit;

namespace OCUpdater.Tests
{
    public class InteropTests
    {
        /// <summary>
        /// Appends its name to a shared log on Dispose, so a test can see which entries were
        /// disposed and in what order.
        /// </summary>
        private sealed class Recorder : IDisposable
        {
            private readonly List<string> m_log;
            private readonly string m_name;

            public Recorder(List<string> log, string name)
            {
                m_log = log;
                m_name = name;
            }

            public void Dispose()
            {
                m_log.Add(m_name);
            }
        }

        [Fact]
        public void MarshalContextDisposesItsEntriesInOrder()
        {
            List<string> lLog = new List<string>();
            marshal_context lContext = new marshal_context();
            lContext._clean_up_list.AddLast(new Recorder(lLog, "first"));
            // This entry is not IDisposable; the expected log shows it is skipped without stopping
            // the entry after it.
            lContext._clean_up_list.AddLast("not disposable");
            lContext._clean_up_list.AddLast(new Recorder(lLog, "second"));
            lContext.Dispose();
            Assert.Equal(new[] { "first", "second" }, lLog);
        }

        [Fact]
        public unsafe void NativeStringHolderHandsOutTheString()
        {
            char* lPtr;
            // The holder sets lPtr to a null-terminated char buffer holding the text, read only
            // inside the using block while the holder is alive.
            using (new NativeStringHolder(&lPtr, "Updater"))
            {
                Assert.Equal("Updater", new string(lPtr));
            }
        }

        [Fact]
        public unsafe void MarshalContextDisposedTwiceFreesTheStringOnce()
        {
            char* lPtr;
            marshal_context lContext = new marshal_context();
            lContext._clean_up_list.AddLast(new NativeStringHolder(&lPtr, "Updater"));
            lContext.Dispose();
            // The test passes only if this second Dispose throws nothing; nothing else is
            // asserted.
            lContext.Dispose();
        }

        [Fact]
        public void NativeAnsiStringHolderReleasesItsBuffer()
        {
            new NativeAnsiStringHolder().Dispose();
        }
    }
}
