namespace dramevel.nw.nwbc.model.types
{
    /// <summary>
    /// Event data of a starting navigation.
    /// </summary>
    public interface INavigationStartingEventArgs
    {
    }
}
