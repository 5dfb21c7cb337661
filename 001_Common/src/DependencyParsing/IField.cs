namespace Common.DependencyParsing
{
    /// <summary>
    /// Field over values of type T: a semiring with subtraction and division.
    /// </summary>
    /// <typeparam name="T">The scalar type</typeparam>
    public interface IField<T> : ISemiring<T>
    {
        /// <summary>
        /// Sub undoes Add and Div undoes Mul, as the field laws require.
        /// </summary>
        T Sub(T t1, T t2);

        T Div(T t1, T t2);
    }
}
