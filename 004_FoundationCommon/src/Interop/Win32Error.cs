namespace Foundation.Common.Interop
{
    /// <summary>
    /// A Win32 error code, as returned in a DWORD by Windows API functions.
    /// </summary>
    public enum Win32Error : uint
    {
        ERROR_SUCCESS = 0
    }

    public static class Win32ErrorExtensions
    {
        private const uint FacilityWin32 = 0x80070000;

        /// <summary>
        /// Converts the code to an HRESULT as HRESULT_FROM_WIN32 does: success and codes that already are failed
        /// HRESULTs stay as they are, other codes get the Win32 facility.
        /// </summary>
        public static HRESULT ToHRESULT(this Win32Error error)
        {
            int code = unchecked((int)error);
            return (HRESULT)(code <= 0 ? code : unchecked((int)(((uint)code & 0xFFFF) | FacilityWin32)));
        }
    }
}
