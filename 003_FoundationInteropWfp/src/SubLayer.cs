/*
 * A sub-layer keeps a key and a weight that can be changed until Seal attaches a session and
 * provider. After that, the setters throw, and AddFilter hands filters to the attached session.
 */
using System;
using Foundation.Annotations;
using Foundation.Interop.Memory;

namespace Foundation.Interop.Wfp
{
    /// <summary>
    ///     Represents the windows filtering platform sub-layer .
    /// </summary>
    public sealed class SubLayer : WfpObject
    {
        int _weight;
        internal Session Session { get; set; }
        internal WfpProvider Provider { get; set; }
        /// <summary>
        /// Each instance starts with a fresh random key unless one is assigned before sealing.
        /// </summary>
        Guid _key = Guid.NewGuid();
        public Guid Key
        {
            get
            {
                return _key;
            }
            set
            {
                if (IsSealed())
                {
                    throw new InvalidOperationException("You can't modify sub layer key after it has been added.");
                }
                _key = value;
            }
        }

        public int Weight
        {
            get
            {
                return _weight;
            }
            set
            {
                ThrowIfSealed();
                // The weight must fit an unsigned 16-bit value, so 65535 is accepted and 65536 or
                // -1 throws.
                if (value < 0 || value > UInt16.MaxValue)
                {
                    var message = $"{nameof(Weight)} must be in the range [{0}, {UInt16.MaxValue}].";
                    throw new ArgumentOutOfRangeException(nameof(value), message);
                }
                _weight = value;
            }
        }

        public void AddFilter(Filter filter)
        {
            Check.NotNull(filter, nameof(filter));
            // This relies on Seal having already set Session.
            Session.AddFilter(this, filter);
        }

        internal void Seal(Session session, WfpProvider provider)
        {
            ThrowIfSealed();
            Session = session;
            Provider = provider;
        }

        protected override bool IsSealed()
        {
            // Sealing depends only on Session, so a Seal call with a null session leaves the
            // sub-layer editable.
            return Session != null;
        }
    }
}
