using System.Runtime.InteropServices;

namespace Foundation.Common.Interop
{
    /// <summary>
    /// A COM result code: negative values are failures.
    /// </summary>
    public enum HRESULT
    {
    }

    public static class HRESULTExtensions
    {
        /// <summary>
        /// Throws the exception that stands for a failed result; a successful result does nothing.
        /// </summary>
        public static void ThrowIfFailed(this HRESULT result)
        {
            if ((int)result < 0)
            {
                Marshal.ThrowExceptionForHR((int)result);
            }
        }
    }
}
