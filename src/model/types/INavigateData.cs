namespace dramevel.nw.nwbc.model.types
{
    /// <summary>
    /// What a navigation goes to.
    /// </summary>
    public interface INavigateData
    {
        /// <summary>
        /// The name of the frame or window to navigate in, or null.
        /// </summary>
        string TargetFrameName { get; }

        string Url { get; }
    }
}
