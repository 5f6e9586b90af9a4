namespace Nokia.ApplicationService.Services
{
    /// <summary>
    /// Public API of the connectivity service, served under this interface's full name.
    /// </summary>
    public interface IConnectivityService
    {
        /// <summary>
        /// used by each client to register for events
        /// </summary>
        /// <param name="id">Client's id</param>
        /// <returns>Returns the connection id.</returns>
        int RegisterClient(int id);
    }
}
