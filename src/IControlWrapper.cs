namespace dramevel.nw.nwbc.browser.external
{
    /// <summary>
    /// Wraps the UI control of a browser.
    /// </summary>
    public interface IControlWrapper
    {
        object Control { get; }
    }
}
