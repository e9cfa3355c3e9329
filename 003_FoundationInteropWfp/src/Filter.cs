using System;
using System.Net.Sockets;
using Foundation.Annotations;
using Foundation.Common;
using System.Linq;

namespace Foundation.Interop.Wfp
{
    /// <summary>
    /// Represents a filter.
    /// A filter is a object that when combined with a weight functionality implements a Match-Action item.
    /// When the set of conditions the filter is constructed from are met the given action is executed.
    /// </summary>
    public sealed class Filter : WfpObject
    {
        /// <summary>
        /// Every filter gets a fresh random key unless one is assigned before it is added.
        /// </summary>
        private Guid _key = Guid.NewGuid();
        private Layer _layer;
        /// <summary>
        /// Empty weight means the engine picks the weight automatically.
        /// </summary>
        private WfpValue _weight = FilterWeight.Automatic();
        private Condition _condition;
        private FilterAction _action;

        /// <summary>
        /// Gets or sets the session.
        /// </summary>
        /// <value>The session.</value>
        internal Session Session { get; set; }

        /// <summary>
        /// Gets or sets the key.
        /// </summary>
        /// <value>The key.</value>
        public Guid Key
        {
            get { return _key; }
            set
            {
                // Once the filter belongs to a session its key identifies it for deletion, so the
                // key is frozen.
                if (IsSealed())
                {
                    throw new InvalidOperationException("You can't modify filter key after it has been added.");
                }
                _key = value;
            }
        }

        /// <summary>
        /// Gets or sets the filter layer.
        /// </summary>
        /// <value>The filter layer.</value>
        public Layer Layer
        {
            get { return _layer; }
            set
            {
                ThrowIfSealed();
                _layer = value;
            }
        }

        /// <summary>
        /// Gets or sets the weight of the filter.
        /// </summary>
        /// <value>The weight of the filter.</value>
        public WfpValue Weight
        {
            get { return _weight; }
            set
            {
                // The value is validated before the sealed check, so an invalid weight reports as
                // an argument error even on a sealed filter.
                Check.NotNull(value, nameof(value));
                FilterWeight.Verify(value);
                ThrowIfSealed();
                _weight = value;
            }
        }

        /// <summary>
        /// Gets or sets the set of filter conditions that must be met for the filter to take action.
        /// </summary>
        /// <value>The set of filter conditions that must be met for the filter to take action.</value>
        public Condition Condition
        {
            get { return _condition; }
            set
            {
                Check.NotNull(value, nameof(value));
                ThrowIfSealed();
                _condition = value;
            }
        }

        /// <summary>
        /// Gets or sets the filter action.
        /// </summary>
        /// <value>The filter action.</value>
        public FilterAction Action
        {
            get { return _action; }
            set
            {
                ThrowIfSealed();
                _action = value;
            }
        }

        /// <summary>
        /// Deletes this filter from the WFP engine.
        /// </summary>
        public void Delete()
        {
            // Deletion goes through the session that added the filter and uses the filter key.
            Session.DeleteFilter(this);
        }

        /// <summary>
        /// Sealing means recording the owning session. Seal itself refuses an already sealed
        /// filter, so a filter can be added only once. After sealing, every setter throws.
        /// </summary>
        internal void Seal(Session session)
        {
            ThrowIfSealed();
            Session = session;
        }

        /// <summary>
        /// Determines whether this instance is sealed.
        /// When an object is sealed any change to the object will cause an exception to be thrown.
        /// </summary>
        /// <returns><c>true</c> if this instance is sealed; otherwise, <c>false</c>.</returns>
        protected override bool IsSealed()
        {
            // Sealed means attached to a session. There is no separate flag.
            return Session != null;
        }
    }
}
