/*
 * Helps pass managed strings to native code through unmanaged memory. NativeStringHolder copies a
 * string as null-terminated UTF-16 into memory from StringToHGlobalUni, writes that address
 * through the caller's pointer, and frees it on Dispose or in its finalizer.
 * NativeAnsiStringHolder frees its own pointer with FreeHGlobal on both paths. When
 * marshal_context is disposed, it disposes each entry in its list that implements IDisposable, in
 * list order.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace msclr
{
    namespace interop
    {
        internal class context_node_base
        {
            public context_node_base()
            {
            }

            public static bool _Needs_Context = true;
        }

        /// <summary>
        /// Managed heap representation of the marshal context
        /// </summary>
        /// <remarks>
        /// Disposes every tracked object in the context when the context itself is disposed.
        /// </remarks>
        internal class marshal_context : IDisposable
        {
            /// <summary>
            /// Entries that do not implement IDisposable stay in the list but are skipped at
            /// cleanup.
            /// </summary>
            internal readonly LinkedList<object> _clean_up_list = new LinkedList<object>();

            /// <summary>
            /// Initializes a new context instance
            /// </summary>
            public marshal_context()
            {
            }

            private void cleanup()
            {
                foreach (object tracked_object in _clean_up_list)
                {
                    IDisposable disposable = tracked_object as IDisposable;
                    if (disposable != null)
                    {
                        disposable.Dispose();
                    }
                }
            }

            protected virtual void Dispose(bool disposing)
            {
                // The class has no finalizer, so this runs only through the public Dispose.
                if (disposing)
                {
                    cleanup();
                }
            }

            public void Dispose()
            {
                Dispose(true);
                GC.SuppressFinalize(this);
            }

            public class ContextGuard
            {
                public ContextGuard()
                {
                }
            }
        }

        internal class NativeAnsiStringHolder : context_node_base, IDisposable
        {
            private unsafe sbyte* _ptr;

            private unsafe void destroy()
            {
                Marshal.FreeHGlobal((IntPtr)_ptr);
            }

            private unsafe void finalizeBuffer()
            {
                Marshal.FreeHGlobal((IntPtr)_ptr);
            }

            /// <summary>
            /// Both branches free the same buffer; disposing only tells whether the call came from
            /// Dispose or from the finalizer.
            /// </summary>
            protected virtual unsafe void Dispose(bool disposing)
            {
                if (disposing)
                {
                    Marshal.FreeHGlobal((IntPtr)_ptr);
                }
                else
                {
                    finalizeBuffer();
                }
            }

            public void Dispose()
            {
                Dispose(true);
                GC.SuppressFinalize(this);
            }

            ~NativeAnsiStringHolder()
            {
                Dispose(false);
            }
        }

        internal class NativeStringHolder : context_node_base, IDisposable
        {
            private IntPtr m_ptr;

            /// <summary>
            /// _to_ptr must point to a writable char* slot. For a null string, StringToHGlobalUni
            /// returns IntPtr.Zero, so the slot receives null and cleanup later frees nothing.
            /// </summary>
            public unsafe NativeStringHolder(char** _to_ptr, string _from_str)
            {
                m_ptr = Marshal.StringToHGlobalUni(_from_str);
                *_to_ptr = (char*)m_ptr.ToPointer();
            }

            private void destroy()
            {
                cleanup();
            }

            private void cleanup()
            {
                // m_ptr is cleared after freeing, so this check stops a second free if cleanup
                // runs twice.
                if (m_ptr != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(m_ptr);
                    m_ptr = IntPtr.Zero;
                }
            }

            protected virtual void Dispose(bool disposing)
            {
                // Dispose and the finalizer run the same cleanup, as the holder owns only
                // unmanaged memory.
                cleanup();
            }

            public void Dispose()
            {
                Dispose(true);
                GC.SuppressFinalize(this);
            }

            ~NativeStringHolder()
            {
                // Runs only if Dispose was never called, since Dispose suppresses finalization.
                Dispose(false);
            }
        }
    } // End namespace interop
}   // End namespace msclr
