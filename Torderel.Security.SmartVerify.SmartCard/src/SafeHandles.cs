/*
 * Wraps native resources for automatic release: a module handle freed with FreeLibrary, an
 * unmanaged Unicode copy of a SecureString that is zeroed before it is freed, and a pinned byte
 * buffer sized for a null-terminated UTF-16 string that is wiped on Dispose.
 */
using Microsoft.Extensions.Logging;
using System;
using System.Runtime.InteropServices;
using System.Security;

namespace Torderel.Security.SmartVerify.SmartCard
{
    public sealed class SafeLibraryHandle : SafeHandle
    {
        /// <summary>
        /// Private parameterless constructor, which the interop marshaller uses when it creates
        /// this handle from a native return value.
        /// </summary>
        SafeLibraryHandle() : base(IntPtr.Zero, true) { }

        public override bool IsInvalid
        {
            get { return handle == IntPtr.Zero; }
        }

        protected override bool ReleaseHandle()
        {
            // Returning false on a failed FreeLibrary reports the release failure to the runtime,
            // and the handle value is left as it was.
            if (!NativeMethods.FreeLibrary(handle))
            {
                Console.WriteLine("SafeLibraryHandle ReleaseHandle - failed to free");
                return false;
            }

            handle = IntPtr.Zero;
            return true;
        }
    }

    public class SafeZeroFreeGlobalAllocHandle : SafeHandle
    {
        private readonly ILogger<SmartCardService> logger;

        public SafeZeroFreeGlobalAllocHandle(ILogger<SmartCardService> logger) : base(IntPtr.Zero, true)
        {
            this.logger = logger;
            this.logger.LogInformation("SafeZeroFreeGlobalAllocHandle: ctor Default");
        }

        /// <summary>
        /// Copies the SecureString into unmanaged global memory as Unicode at construction; the
        /// logger must be non-null in both constructors.
        /// </summary>
        public SafeZeroFreeGlobalAllocHandle(ILogger<SmartCardService> logger, SecureString secureString) : base(Marshal.SecureStringToGlobalAllocUnicode(secureString), true)
        {
            this.logger = logger;
            this.logger.LogInformation("SafeZeroFreeGlobalAllocHandle: ctor SecureString");
        }

        public override bool IsInvalid => handle == IntPtr.Zero;

        [SecurityCritical]
        protected override bool ReleaseHandle()
        {
            try
            {
                // Wipes the characters before freeing them; the runtime does not call
                // ReleaseHandle for a zero handle, which IsInvalid reports as invalid.
                Marshal.ZeroFreeGlobalAllocUnicode(base.handle);
                base.handle = IntPtr.Zero;

                this.logger.LogInformation("SafeZeroFreeGlobalAllocHandle: ReleaseHandle");
                return true;
            }
            catch (Exception e)
            {
                this.logger.LogInformation("SafeZeroFreeGlobalAllocHandle: ReleaseHandle Exception Message " + e.Message);
                return false;
            }
        }
    }

    /// <summary>
    /// Byte wrapper class to handle pinnable, unicode byte structures automatically.
    /// </summary>
    internal class SafeUnicodeByteArray : IDisposable
    {
        private bool _disposed;
        private GCHandle handle;
        private byte[] internalArray;

        public SafeUnicodeByteArray(int length)
        {
            // Two bytes per UTF-16 character plus a two-byte terminator: a length of 8 gives 18
            // bytes.
            this.internalArray = new byte[length * 2 + 2];
            // Pinned so the buffer's address stays fixed for native code until Dispose frees the
            // handle.
            this.handle = GCHandle.Alloc(internalArray, GCHandleType.Pinned);
        }

        ~SafeUnicodeByteArray()
        {
            Dispose(false);
        }

        public byte[] GetArray()
        {
            return this.internalArray;
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (this._disposed)
            {
                return;
            }

            // The array is zeroed only on an explicit Dispose; from the finalizer the pin is still
            // released, but the contents are left as they are.
            if (disposing)
            {
                if (this.internalArray != null)
                {
                    for (int i = 0; i < this.internalArray.Length; i++)
                    {
                        this.internalArray[i] = 0;
                    }
                }
            }

            // release the memory
            handle.Free();

            this._disposed = true;
        }
    }
}
