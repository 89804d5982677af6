namespace dramevel.nw.nwbc.model.types
{
    /// <summary>
    /// Encryption level of the page's connection.
    /// </summary>
    public enum SecurityEncryptionLevel
    {
        SSLMixed
    }
}
