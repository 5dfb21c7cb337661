namespace Common.IO
{
    /// <summary>
    /// The ISerializer interface allows for generically reading and writing
    /// objects to a SerializationBuffer.
    /// </summary>
    /// <typeparam name="T">The stored type.</typeparam>
    public interface ISerializer<T>
    {
        /// <summary>
        /// Read the object from the SerializationBuffer.
        /// </summary>
        /// <param name="sb">The SerializationBuffer.</param>
        /// <returns>Object read.</returns>
        T Read(SerializationBuffer sb);

        /// <summary>
        /// Write object to the SerializationBuffer
        /// </summary>
        /// <param name="sb">The SerializationBuffer</param>
        /// <param name="t">The object to write.</param>
        void Write(SerializationBuffer sb, T t);
    }
}
