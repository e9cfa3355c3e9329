/*
 * Base for filtering objects that have a name and description and become read-only once
 * registered: subclasses define IsSealed, and the setters call ThrowIfSealed so edits after
 * registration raise InvalidOperationException. The display data object is created on the first
 * write, so both getters return null until then.
 */
using Foundation.Common.Interop;
using System;

namespace Foundation.Interop.Wfp
{
    public abstract class WfpObject
    {
        private DisplayData _displayData;

        public string Name
        {
            get { return _displayData == null ? null : _displayData.Name; }
            set
            {
                ThrowIfSealed();
                if (_displayData == null) _displayData = new DisplayData(value);
                else _displayData.Name = value;
            }
        }

        public string Description
        {
            get { return _displayData == null ? null : _displayData.Description; }
            set
            {
                ThrowIfSealed();
                if (_displayData == null) _displayData = new DisplayData(value, value);
                else _displayData.Description = value;
            }
        }

        protected DisplayData DisplayData
        {
            get { return _displayData; }
        }

        internal static FwpmMemory GetAppId(string path)
        {
            // The native call's result is turned into an HRESULT and thrown on failure; on success
            // the native buffer is returned and the caller is responsible for it.
            UnsafeNativeMethods.FwpmGetAppIdFromFileName0(path, out FwpmMemory ptr).ToHRESULT().ThrowIfFailed();

            return ptr;
        }

        protected abstract bool IsSealed();

        protected internal void ThrowIfSealed()
        {
            if (IsSealed())
                throw new InvalidOperationException(GetType().Name + " has already been registered.");
        }

        protected internal void ThrowIfNotSealed()
        {
            if (!IsSealed())
                throw new InvalidOperationException(GetType().Name + " is not yet registered.");
        }
    }
}
