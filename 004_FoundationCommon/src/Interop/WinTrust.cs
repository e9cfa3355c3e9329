/*
 * Asks Windows whether a file's embedded Authenticode signature is trusted, with no prompts and no
 * revocation checks. IsEmbeddedSignatureValid copies a file-info record into unmanaged memory and
 * points the trust-data record at it. It then calls WinVerifyTrust twice: once to verify, and once
 * to close the state that call left. The unmanaged copy is released in a finally block, so it is
 * freed even when a call throws.
 */
using System;
using System.Runtime.InteropServices;

namespace Foundation.Common.Interop
{
    /// <summary>
    /// Checks Authenticode signatures through WinVerifyTrust of wintrust.dll.
    /// </summary>
    public static class WinTrust
    {
        private static readonly Guid WINTRUST_ACTION_GENERIC_VERIFY_V2 = new Guid("00aac56b-cd44-11d0-8cc2-00c04fc295ee");
        private static readonly IntPtr INVALID_HANDLE_VALUE = new IntPtr(-1);

        private const uint WTD_UI_NONE = 2;
        private const uint WTD_REVOKE_NONE = 0;
        private const uint WTD_CHOICE_FILE = 1;
        private const uint WTD_STATEACTION_VERIFY = 1;
        private const uint WTD_STATEACTION_CLOSE = 2;

        /// <summary>
        /// Verifies the signature embedded in the file, with no user interface.
        /// </summary>
        /// <returns><c>true</c> only when WinVerifyTrust accepts the file.</returns>
        public static bool IsEmbeddedSignatureValid(string path)
        {
            WINTRUST_FILE_INFO fileInfo = new WINTRUST_FILE_INFO
            {
                cbStruct = (uint)Marshal.SizeOf(typeof(WINTRUST_FILE_INFO)),
                pcwszFilePath = path
            };
            // Unmanaged buffer for the file record, since WINTRUST_DATA refers to it by pointer;
            // it must stay alive until the close call returns.
            IntPtr pFile = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(WINTRUST_FILE_INFO)));
            try
            {
                // False because the fresh buffer holds no earlier structure that would need
                // freeing first.
                Marshal.StructureToPtr(fileInfo, pFile, false);
                WINTRUST_DATA data = new WINTRUST_DATA
                {
                    cbStruct = (uint)Marshal.SizeOf(typeof(WINTRUST_DATA)),
                    dwUIChoice = WTD_UI_NONE,
                    fdwRevocationChecks = WTD_REVOKE_NONE,
                    dwUnionChoice = WTD_CHOICE_FILE,
                    pFile = pFile,
                    dwStateAction = WTD_STATEACTION_VERIFY
                };
                // Copied to a local because a static readonly field cannot be passed by ref.
                Guid action = WINTRUST_ACTION_GENERIC_VERIFY_V2;
                int result = WinVerifyTrust(INVALID_HANDLE_VALUE, ref action, ref data);

                // The verification keeps state until it is closed with the same data.
                data.dwStateAction = WTD_STATEACTION_CLOSE;
                WinVerifyTrust(INVALID_HANDLE_VALUE, ref action, ref data);
                // Only the verify call decides the answer; zero means the signature was accepted,
                // and any other code means rejection or error.
                return result == 0;
            }
            finally
            {
                // Frees the unmanaged copy of the path string that StructureToPtr made, which
                // FreeHGlobal alone would leak.
                Marshal.DestroyStructure(pFile, typeof(WINTRUST_FILE_INFO));
                Marshal.FreeHGlobal(pFile);
            }
        }

        [DllImport("wintrust.dll", CharSet = CharSet.Unicode)]
        private static extern int WinVerifyTrust(IntPtr hwnd, [In] ref Guid pgActionID, ref WINTRUST_DATA pWVTData);

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct WINTRUST_FILE_INFO
        {
            public uint cbStruct;
            public string pcwszFilePath;
            public IntPtr hFile;
            public IntPtr pgKnownSubject;
        }

        /// <summary>
        /// Field order and sizes must match the native record; the pointers and the string left
        /// unset stay zero or null.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct WINTRUST_DATA
        {
            public uint cbStruct;
            public IntPtr pPolicyCallbackData;
            public IntPtr pSIPClientData;
            public uint dwUIChoice;
            public uint fdwRevocationChecks;
            public uint dwUnionChoice;
            public IntPtr pFile;
            public uint dwStateAction;
            public IntPtr hWVTStateData;
            public string pwszURLReference;
            public uint dwProvFlags;
            public uint dwUIContext;
        }
    }
}
