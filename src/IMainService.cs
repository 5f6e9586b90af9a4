namespace Nokia.ApplicationService.Services
{
    /// <summary>
    /// The program that hosts a <see cref="Service"/>
    /// </summary>
    public interface IMainService
    {
        /// <summary>
        /// Gets the port the service is reached on
        /// </summary>
        string ServicePort { get; }
    }
}
