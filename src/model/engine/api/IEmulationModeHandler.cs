namespace dramevel.nw.nwbc.model.engine.api
{
    /// <summary>
    /// A browser whose document emulation mode can be read and set.
    /// </summary>
    public interface IEmulationModeHandler
    {
        string GetEmulationMode();

        void SetDefaultEmulationMode(string mode);
    }
}
