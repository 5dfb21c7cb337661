namespace Common.Indexing
{
    /// <summary>
    /// Restricts the documents a query may return.
    /// </summary>
    /// <typeparam name="T">The document type</typeparam>
    public interface IQueryRestriction<T>
    {
        /// <summary>
        /// Decides whether a document is included in the results.
        /// </summary>
        /// <param name="t">The document</param>
        /// <returns>True to include the document, false otherwise</returns>
        bool IncludeDocument(T t);
    }
}
