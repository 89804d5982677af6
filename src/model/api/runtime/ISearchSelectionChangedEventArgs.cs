namespace dramevel.nw.nwbc.model.api.runtime
{
    /// <summary>
    /// Event data of a changed selected search match.
    /// </summary>
    public interface ISearchSelectionChangedEventArgs
    {
    }
}
