namespace dramevel.nw.nwbc.model.types
{
    /// <summary>
    /// Event data of a requested basic authentication.
    /// </summary>
    public interface IBasicAuthenticationRequestedEventArgs
    {
    }
}
