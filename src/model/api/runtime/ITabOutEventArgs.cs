namespace dramevel.nw.nwbc.model.api.runtime
{
    /// <summary>
    /// Event data of the user tabbing out of a browser.
    /// </summary>
    public interface ITabOutEventArgs
    {
    }
}
