namespace dramevel.nw.nwbc.model.types
{
    /// <summary>
    /// Event data of a refresh by the user.
    /// </summary>
    public interface IRefreshEventArgs
    {
    }
}
