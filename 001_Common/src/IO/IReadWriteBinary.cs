namespace Common.IO
{
    /// <summary>
    /// The IReadWriteBinary interface allows for loading and saving objects
    /// on individual entries as opposed to complete collections.
    /// </summary>
    public interface IReadWriteBinary
    {
        /// <summary>
        /// Writes the object to the SerializationBuffer.
        /// </summary>
        /// <param name="sb">The SerializationBuffer.</param>
        void WriteBinary(SerializationBuffer sb);

        /// <summary>
        /// Reads the object and returns it from the SerializationBuffer.
        /// </summary>
        /// <param name="sb"></param>
        /// <returns></returns>
        object ReadBinary(SerializationBuffer sb);
    }
}
