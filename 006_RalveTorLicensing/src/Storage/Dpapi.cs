/*
 * Encrypts and decrypts byte arrays with the Windows Data Protection API through crypt32 P/Invoke,
 * scoped to the current user because no machine-scope flag is passed. Protect and Unprotect both
 * go through Transform, which copies the input and the fixed entropy into unmanaged buffers, calls
 * the API, copies the result back and frees all three buffers. Protect lets a failure escape as a
 * Win32Exception; Unprotect turns it into null.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace RalveTor.Licensing.Storage
{
    /// <summary>
    /// Windows Data Protection (current user). Bytes returned are unreadable to any other user
    /// account and to any other computer.
    /// </summary>
    internal static class Dpapi
    {
        /// <summary>
        /// Extra entropy mixed into every call; Unprotect succeeds only with the same bytes Protect
        /// used, so changing this makes every stored blob unreadable.
        /// </summary>
        private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("<DPAPI_ENTROPY_PLACEHOLDER>");

        /// <summary>
        /// Tells the API never to show a prompt; a call that would need one fails instead.
        /// </summary>
        private const int UiForbidden = 0x1;

        [StructLayout(LayoutKind.Sequential)]
        private struct DataBlob
        {
            public int Size;
            public IntPtr Data;
        }

        [DllImport("crypt32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool CryptProtectData(
            ref DataBlob dataIn, string description, ref DataBlob entropy,
            IntPtr reserved, IntPtr prompt, int flags, ref DataBlob dataOut);

        [DllImport("crypt32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool CryptUnprotectData(
            ref DataBlob dataIn, IntPtr description, ref DataBlob entropy,
            IntPtr reserved, IntPtr prompt, int flags, ref DataBlob dataOut);

        [DllImport("kernel32.dll")]
        private static extern IntPtr LocalFree(IntPtr memory);

        public static byte[] Protect(byte[] data)
        {
            return Transform(data, protect: true);
        }

        /// <summary>
        /// Returns null when the blob was tampered with or written for another user account.
        /// Callers must treat null exactly like a missing file.
        /// </summary>
        public static byte[] Unprotect(byte[] data)
        {
            try
            {
                return Transform(data, protect: false);
            }
            catch (System.ComponentModel.Win32Exception)
            {
                return null;
            }
        }

        private static byte[] Transform(byte[] data, bool protect)
        {
            DataBlob input = new DataBlob();
            DataBlob entropy = new DataBlob();
            DataBlob output = new DataBlob();
            try
            {
                input = ToBlob(data);
                entropy = ToBlob(Entropy);

                bool ok;
                if (protect)
                    ok = CryptProtectData(ref input, null, ref entropy, IntPtr.Zero, IntPtr.Zero, UiForbidden, ref output);
                else
                    ok = CryptUnprotectData(ref input, IntPtr.Zero, ref entropy, IntPtr.Zero, IntPtr.Zero, UiForbidden, ref output);

                // The error code is still available here because both imports declare SetLastError
                // = true.
                if (!ok)
                    throw new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error());

                byte[] result = new byte[output.Size];
                Marshal.Copy(output.Data, result, 0, output.Size);
                return result;
            }
            finally
            {
                if (input.Data != IntPtr.Zero)
                    Marshal.FreeHGlobal(input.Data);
                if (entropy.Data != IntPtr.Zero)
                    Marshal.FreeHGlobal(entropy.Data);
                // The output buffer is allocated by crypt32 itself, so it is released with
                // LocalFree rather than the HGlobal allocator used for the two inputs. Each buffer
                // is freed only if its pointer was set, so a failure partway through frees only
                // what was allocated.
                if (output.Data != IntPtr.Zero)
                    LocalFree(output.Data);
            }
        }

        private static DataBlob ToBlob(byte[] data)
        {
            // Allocates at least one byte so an empty array still gets a real buffer, while Size
            // stays 0 and gives the API the true length.
            DataBlob blob = new DataBlob
            {
                Size = data.Length,
                Data = Marshal.AllocHGlobal(Math.Max(data.Length, 1))
            };
            Marshal.Copy(data, 0, blob.Data, data.Length);
            return blob;
        }
    }
}
