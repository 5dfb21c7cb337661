using System;
using Common.IO;

// This file contains the Huffman interface.

namespace Common.Compression
{
    /// <summary>
    /// Reader is a delegate that reads an object from the SerializationBuffer.
    /// </summary>
    /// <typeparam name="T">Type of the object to read.</typeparam>
    /// <param name="sb">The SerializationBuffer to read from.</param>
    /// <returns>T object</returns>
    public delegate T Reader<T>(SerializationBuffer sb);

    /// <summary>
    /// Writer is a delegate that writes an object to the SerializationBuffer.
    /// </summary>
    /// <typeparam name="T">Type of the object to write.</typeparam>
    /// <param name="sb">The SerializationBuffer to write to.</param>
    /// <param name="t">The object to be written.</param>
    public delegate void Writer<T>(SerializationBuffer sb, T t);

    /// <summary>
    /// The Huffman interface.
    /// </summary>
    /// <typeparam name="T">The type of object to be encoded/decoded.</typeparam>
    public interface IHuffman<T>
    {
        /// <summary>
        /// Encode an object.
        /// </summary>
        /// <param name="bsw">The BitStreamWriter to hold the compressed representation.</param>
        /// <param name="t">The object to be encoded.</param>
        void Encode(BitStreamWriter bsw, T t);

        /// <summary>
        /// Decode an object.
        /// </summary>
        /// <param name="bsr">The BitStreamReader to read the compressed representation from.</param>
        /// <returns>T : the decoded object</returns>
        T     Decode(BitStreamReader bsr);

        /// <summary>
        /// Saves the codebook to the SerializationBuffer.
        /// </summary>
        /// <param name="sb">The SerializationBuffer to write to.</param>
        /// <param name="writer">The Writer object to write objects.</param>
        void  SaveCodebook(SerializationBuffer sb, Writer<T> writer);
    }
}
