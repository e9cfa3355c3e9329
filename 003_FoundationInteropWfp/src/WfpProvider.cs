/*
 * A provider counts as registered once Seal attaches a Session. Before that its Key, a fresh
 * random GUID by default, may be changed; after it, sub-layers can be added through that session.
 * Calling Seal twice, or AddSubLayer before Seal, throws InvalidOperationException.
 */
using Foundation.Annotations;
using System;

namespace Foundation.Interop.Wfp
{
    public sealed class WfpProvider : WfpObject
    {
        private Guid _key = Guid.NewGuid();

        public Guid Key
        {
            get { return _key; }
            set
            {
                if (IsSealed())
                    throw new InvalidOperationException("You can't modify provider key after it has been registered.");
                _key = value;
            }
        }

        internal Session Session { get; set; }

        public void AddSubLayer(SubLayer subLayer)
        {
            Check.NotNull(subLayer, "subLayer");

            ThrowIfNotSealed();

            Session.AddSubLayer(this, subLayer);
        }

        internal void Seal(Session session)
        {
            ThrowIfSealed();
            Session = session;
        }

        protected override bool IsSealed()
        {
            return Session != null;
        }
    }
}
