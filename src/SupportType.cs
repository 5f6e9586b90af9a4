namespace Nokia.ApplicationService.Services
{
    /// <summary>
    /// Kind of support available for a detected device
    /// </summary>
    public enum SupportType
    {
        /// <summary>
        /// These values are cast to and from int when read from XML and sent to clients, so they
        /// must not be renumbered.
        /// </summary>
        Unknown = 0,
        Omsi = 1,
        Papi = 2,
        Odm = 3,
    }
}
