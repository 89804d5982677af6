namespace dramevel.nw.nwbc.util.trace
{
    /// <summary>
    /// A <see cref="Footprint"/> whose lines are tagged with the ambit <typeparamref name="TAmbit"/>.
    /// </summary>
    public class Footprint<TAmbit> : Footprint
    {
        /// <param name="message">Written after the method name on entry.</param>
        /// <param name="details">Appended to the entry line as they are.</param>
        public Footprint(string message = null, params object[] details)
            : base(typeof(TAmbit), message, details)
        {
        }
    }
}
