namespace dramevel.nw.nwbc.util.trace.ambit.Ambits
{
    /// <summary>
    /// Trace ambit of the browser controls.
    /// </summary>
    public class Browser
    {
    }
}
