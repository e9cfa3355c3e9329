namespace Foundation.Common.Data
{
    /// <summary>
    /// Provides a value of type <typeparamref name="T"/>.
    /// </summary>
    public interface IValueProvider<out T>
    {
        T Value { get; }
    }

    public static class ValueProvider
    {
        /// <summary>
        /// Creates a provider that always gives the given value.
        /// </summary>
        public static IValueProvider<T> Create<T>(T value)
        {
            return new ConstantValueProvider<T>(value);
        }

        private sealed class ConstantValueProvider<T> : IValueProvider<T>
        {
            public ConstantValueProvider(T value)
            {
                Value = value;
            }

            public T Value { get; }
        }
    }
}
