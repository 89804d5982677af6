namespace dramevel.nw.nwbc.model.types
{
    /// <summary>
    /// Event data of an event about a web resource.
    /// </summary>
    public interface IWebResourceEventArgs
    {
    }
}
