namespace dramevel.nw.nwbc.model.types
{
    /// <summary>
    /// Event data of a requested file download.
    /// </summary>
    public interface IFileDownloadEventArgs
    {
    }
}
