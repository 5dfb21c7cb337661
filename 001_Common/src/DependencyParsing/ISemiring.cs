namespace Common.DependencyParsing
{
    /// <summary>
    /// Semiring over values of type T.
    /// </summary>
    /// <typeparam name="T">The scalar type</typeparam>
    public interface ISemiring<T>
    {
        /// <summary>
        /// Additive identity
        /// </summary>
        T Zero { get; }

        /// <summary>
        /// Multiplicative identity
        /// </summary>
        T One { get; }

        /// <summary>
        /// Add has identity Zero and Mul has identity One; Mul by Zero gives Zero.
        /// </summary>
        T Add(T t1, T t2);

        T Mul(T t1, T t2);
    }
}
