using Microsoft.Win32.SafeHandles;
using System;
using System.Runtime.InteropServices;

using CALVALIN.CryptoAPI;

namespace CALVALIN.Crypto.Win32
{
    /// <summary>
    /// Zero and -1 count as invalid, so ReleaseHandle never runs for them and the Null instances
    /// below free nothing.
    /// </summary>
    public class SafeNtHeapHandle : SafeHandleZeroOrMinusOneIsInvalid
    {
        // Called by P/Invoke when returning SafeHandles
        private SafeNtHeapHandle() : base(ownsHandle: true) { }

        // Do not provide a finalizer - SafeHandle's critical finalizer will
        // call ReleaseHandle for you.

        public SafeNtHeapHandle(IntPtr handle) : base(ownsHandle: true)
        {
            // This object now owns the handle, and the caller must not free it separately.
            SetHandle(handle);
        }

        /// <summary>
        /// Each read builds a fresh instance, so disposing one never affects another.
        /// </summary>
        public static SafeNtHeapHandle Null
        {
            get { return new SafeNtHeapHandle(IntPtr.Zero); }
        }

        protected override bool ReleaseHandle()
        {
            // The pointer must come from Marshal.AllocHGlobal or LocalAlloc.
            Marshal.FreeHGlobal(handle);

            return true;
        }
    }

    public class SafeCspHandle : SafeHandleZeroOrMinusOneIsInvalid
    {
        // Called by P/Invoke when returning SafeHandles
        private SafeCspHandle() : base(ownsHandle: true) { }

        // Do not provide a finalizer - SafeHandle's critical finalizer will
        // call ReleaseHandle for you.

        public SafeCspHandle(IntPtr handle) : base(ownsHandle: true)
        {
            SetHandle(handle);
        }

        public static SafeCspHandle Null
        {
            get { return new SafeCspHandle(IntPtr.Zero); }
        }

        protected override bool ReleaseHandle()
        {
            // The flags argument is reserved and must be zero.
            CryptoApi.CryptReleaseContext(handle, 0);

            return true;
        }
    }

    public class SafeStoreHandle : SafeHandleZeroOrMinusOneIsInvalid
    {
        private SafeStoreHandle() : base(ownsHandle: true) { }

        // Do not provide a finalizer - SafeHandle's critical finalizer will
        // call ReleaseHandle for you.

        public SafeStoreHandle(IntPtr handle) : base(ownsHandle: true)
        {
            SetHandle(handle);
        }

        public static SafeStoreHandle Null
        {
            get { return new SafeStoreHandle(IntPtr.Zero); }
        }

        protected override bool ReleaseHandle()
        {
            // Certificate contexts still taken from this store keep it open until they are freed.
            CryptoApi.CertCloseStore(handle, 0);

            return true;
        }
    }

    public class SafeMsgHandle : SafeHandleZeroOrMinusOneIsInvalid
    {
        private SafeMsgHandle() : base(ownsHandle: true) { }

        // Do not provide a finalizer - SafeHandle's critical finalizer will
        // call ReleaseHandle for you.

        public SafeMsgHandle(IntPtr handle) : base(ownsHandle: true)
        {
            SetHandle(handle);
        }

        public static SafeMsgHandle Null
        {
            get { return new SafeMsgHandle(IntPtr.Zero); }
        }

        protected override bool ReleaseHandle()
        {
            CryptoApi.CryptMsgClose(handle);

            return true;
        }
    }

    public class SafeCertContextHandle : SafeHandleZeroOrMinusOneIsInvalid
    {
        // Called by P/Invoke when returning SafeHandles
        private SafeCertContextHandle() : base(ownsHandle: true) { }

        // Do not provide a finalizer - SafeHandle's critical finalizer will
        // call ReleaseHandle for you.

        public SafeCertContextHandle(IntPtr handle) : base(ownsHandle: true)
        {
            SetHandle(handle);
        }

        public static SafeCertContextHandle Null
        {
            get { return new SafeCertContextHandle(IntPtr.Zero); }
        }

        protected override bool ReleaseHandle()
        {
            // This drops one reference; the context itself is freed once its count reaches zero.
            CryptoApi.CertFreeCertificateContext(handle);

            return true;
        }
    }
}
