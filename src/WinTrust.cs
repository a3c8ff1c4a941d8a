/*
 * Checks a file's Authenticode signature by calling WinVerifyTrust with the generic verify action.
 * Verify copies a file-info structure into unmanaged memory, points the trust data at it with no
 * UI and no revocation check, and frees that memory whatever the call returns.
 */
using System;
using System.Runtime.InteropServices;

namespace RidgeSetup
{
    /// <summary>
    /// Authenticode check through WinVerifyTrust in wintrust.dll, which Windows itself brings.
    /// </summary>
    internal static class WinTrust
    {
        // WINTRUST_ACTION_GENERIC_VERIFY_V2
        private static readonly Guid GenericVerifyV2 = new Guid("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");
        /// <summary>
        /// These fill the trust data: no UI, no revocation check, a file as the subject, and state
        /// ignored, so no second call is needed to release a state handle.
        /// </summary>
        private const int UiNone = 2, RevokeNone = 0, ChoiceFile = 1, StateActionIgnore = 0;

        /// <summary>
        /// Unicode charset makes the path marshal as a wide-character pointer, which the W entry
        /// point needs.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct FileInfo
        {
            public int cbStruct;
            public string pcwszFilePath;
            public IntPtr hFile;
            public IntPtr pgKnownSubject;
        }

        /// <summary>
        /// The field order and types must match the native structure exactly, since the native side
        /// reads it by offset and cbStruct.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct Data
        {
            public int cbStruct;
            public IntPtr pPolicyCallbackData;
            public IntPtr pSIPClientData;
            public int dwUIChoice;
            public int fdwRevocationChecks;
            public int dwUnionChoice;
            public IntPtr pFile;
            public int dwStateAction;
            public IntPtr hWVTStateData;
            public IntPtr pwszURLReference;
            public int dwProvFlags;
            public int dwUIContext;
            public IntPtr pSignatureSettings;
        }

        [DllImport("wintrust.dll", CharSet = CharSet.Unicode)]
        private static extern int WinVerifyTrust(IntPtr hwnd, ref Guid action, ref Data data);

        /// <summary>
        /// True only when Windows trusts the file's signature (WinVerifyTrust returns 0).
        /// </summary>
        public static bool Verify(string path)
        {
            // cbStruct is the marshalled size, which the native side uses to tell which fields are
            // present.
            var file = new FileInfo { cbStruct = Marshal.SizeOf(typeof(FileInfo)), pcwszFilePath = path };
            var pFile = Marshal.AllocHGlobal(file.cbStruct);
            Marshal.StructureToPtr(file, pFile, false);
            try
            {
                var data = new Data
                {
                    cbStruct = Marshal.SizeOf(typeof(Data)), dwUIChoice = UiNone, fdwRevocationChecks = RevokeNone,
                    dwUnionChoice = ChoiceFile, pFile = pFile, dwStateAction = StateActionIgnore,
                };
                var action = GenericVerifyV2;
                // INVALID_HANDLE_VALUE as the window: no interactive user, so no UI at all.
                return WinVerifyTrust(new IntPtr(-1), ref action, ref data) == 0;
            }
            finally
            {
                // This frees the unmanaged copy of the path string that StructureToPtr made;
                // FreeHGlobal alone would leak it.
                Marshal.DestroyStructure(pFile, typeof(FileInfo));
                Marshal.FreeHGlobal(pFile);
            }
        }
    }
}
