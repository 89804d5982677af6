namespace dramevel.nw.nwbc.model.types
{
    /// <summary>
    /// Text size of a page.
    /// </summary>
    public enum FontSize
    {
    }
}
