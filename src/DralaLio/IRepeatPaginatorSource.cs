namespace DralaLio
{
    using System.Windows.Documents;

    /// <summary>
    /// a paginator source whose document is printed a number of times
    /// </summary>
    public interface IRepeatPaginatorSource : IDocumentPaginatorSource
    {
        /// <summary>
        /// How many times the document's pages are repeated in a combined stream.
        /// </summary>
        int DocCopies { get; }
    }
}
