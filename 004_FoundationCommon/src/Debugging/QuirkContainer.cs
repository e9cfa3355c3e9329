using System;
using System.Collections.Generic;
using System.Linq;
using Foundation.Common.Data;
using Newtonsoft.Json.Linq;

namespace Foundation.Common.Debugging
{
    /// <summary>
    /// A set of named debug overrides, and of named child containers.
    /// </summary>
    public sealed class QuirkContainer
    {
        private readonly Func<JObject> _load;

        internal QuirkContainer(Func<JObject> load)
        {
            _load = load;
        }

        /// <summary>
        /// Gets the child container of the given name; it is empty when there is no such object.
        /// </summary>
        public QuirkContainer this[string name] => new QuirkContainer(() => _load()?[name] as JObject);

        /// <summary>
        /// Gets the names of the overrides that are set in this container, child containers left out.
        /// </summary>
        public IEnumerable<string> PropertyNames =>
            _load()?.Properties().Where(property => property.Value.Type != JTokenType.Object).Select(property => property.Name).ToList()
            ?? Enumerable.Empty<string>();

        /// <summary>
        /// Gets the override of the given name, converted to <typeparamref name="T"/>.
        /// </summary>
        public IValueProvider<T> Get<T>(string name)
        {
            JToken token = _load()?[name];
            return ValueProvider.Create(token == null ? default(T) : token.ToObject<T>());
        }
    }
}
