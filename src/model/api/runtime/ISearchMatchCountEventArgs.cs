namespace dramevel.nw.nwbc.model.api.runtime
{
    /// <summary>
    /// Event data of a changed number of search matches.
    /// </summary>
    public interface ISearchMatchCountEventArgs
    {
    }
}
