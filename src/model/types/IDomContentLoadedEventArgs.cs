namespace dramevel.nw.nwbc.model.types
{
    /// <summary>
    /// Event data of a loaded document.
    /// </summary>
    public interface IDomContentLoadedEventArgs
    {
    }
}
