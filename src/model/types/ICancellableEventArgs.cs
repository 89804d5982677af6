namespace dramevel.nw.nwbc.model.types
{
    /// <summary>
    /// Event data of an event that can be cancelled.
    /// </summary>
    public interface ICancellableEventArgs
    {
    }
}
