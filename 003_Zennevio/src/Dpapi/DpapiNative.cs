/*
 * Seals and unseals byte arrays through the Windows DPAPI calls CryptProtectData and
 * CryptUnprotectData, using entropy supplied by the caller. Protect and Unprotect both go through
 * Transform. Transform pins the managed input and entropy arrays and wraps them as native blobs.
 * It then calls the selected API with prompts forbidden, copies the native result into a new
 * managed array, and frees the native buffer with LocalFree. A failed call becomes a
 * CryptographicException carrying the Win32 error code.
 */
using System;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using Localization;

namespace Dpapi
{
    internal static class DpapiNative
    {
        /// <summary>
        /// Passed as the DPAPI flags value 1, CRYPTPROTECT_UI_FORBIDDEN, so the call fails instead
        /// of showing a prompt.
        /// </summary>
        private const int UiForbidden = 1;

        [DllImport("crypt32.dll", EntryPoint = "CryptProtectData", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool CryptProtectData(ref DataBlob dataIn, string description, ref DataBlob entropy,
                                                    IntPtr reserved, IntPtr prompt, int flags, out DataBlob dataOut);

        [DllImport("crypt32.dll", EntryPoint = "CryptUnprotectData", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool CryptUnprotectData(ref DataBlob dataIn, IntPtr description, ref DataBlob entropy,
                                                      IntPtr reserved, IntPtr prompt, int flags, out DataBlob dataOut);

        [DllImport("kernel32.dll", EntryPoint = "LocalFree")]
        private static extern IntPtr LocalFree(IntPtr handle);

        public static byte[] Protect(byte[] data, byte[] entropy)
        {
            return Transform(data, entropy, true);
        }

        public static byte[] Unprotect(byte[] data, byte[] entropy)
        {
            return Transform(data, entropy, false);
        }

        private static byte[] Transform(byte[] data, byte[] entropy, bool protect)
        {
            // Pinning stops the GC from moving the arrays while native code reads them through the
            // raw addresses in the blobs. Both handles are released in the outer finally.
            GCHandle dataHandle = GCHandle.Alloc(data, GCHandleType.Pinned);
            GCHandle entropyHandle = GCHandle.Alloc(entropy, GCHandleType.Pinned);
            try
            {
                var input = new DataBlob { Size = data.Length, Data = dataHandle.AddrOfPinnedObject() };
                var entropyBlob = new DataBlob { Size = entropy.Length, Data = entropyHandle.AddrOfPinnedObject() };
                DataBlob output;

                bool ok = protect
                    ? CryptProtectData(ref input, StringTable.GetText26(), ref entropyBlob, IntPtr.Zero, IntPtr.Zero, UiForbidden, out output)
                    : CryptUnprotectData(ref input, IntPtr.Zero, ref entropyBlob, IntPtr.Zero, IntPtr.Zero, UiForbidden, out output);
                if (!ok)
                    throw new CryptographicException(StringTable.GetText199() + Marshal.GetLastWin32Error().ToString());

                // The output buffer belongs to DPAPI. This try is entered only after a successful
                // call, so LocalFree runs exactly when there is a buffer, even if the copy throws.
                try
                {
                    var result = new byte[output.Size];
                    Marshal.Copy(output.Data, result, 0, output.Size);
                    return result;
                }
                finally
                {
                    LocalFree(output.Data);
                }
            }
            finally
            {
                dataHandle.Free();
                entropyHandle.Free();
            }
        }

        /// <summary>
        /// Field order and types match the native DATA_BLOB: a 32-bit byte count followed by a
        /// pointer.
        /// </summary>
        private struct DataBlob
        {
            public int Size;
            public IntPtr Data;
        }
    }
}
