namespace dramevel.nw.nwbc.model.api.runtime
{
    /// <summary>
    /// A search feature that a browser offers.
    /// </summary>
    public enum SearchFeatures
    {
    }
}
