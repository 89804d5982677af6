namespace dramevel.nw.nwbc.model.types
{
    /// <summary>
    /// Event data of a resource download.
    /// </summary>
    public interface IResourceDownloadEventArgs
    {
        string Url { get; }

        /// <summary>
        /// The raw response header block, one header a line.
        /// </summary>
        string Headers { get; }
    }
}
