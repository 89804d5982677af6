namespace dramevel.nw.nwbc.model.api.runtime
{
    /// <summary>
    /// An option of an in-page search.
    /// </summary>
    public enum MatchOptions
    {
    }
}
