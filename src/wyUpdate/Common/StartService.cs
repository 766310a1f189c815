namespace wyUpdate.Common
{
    /// <summary>
    /// Describes a service wyUpdate will start after updating completes
    /// </summary>
    public class StartService
    {
        /// <summary>
        /// Name of service
        /// </summary>
        public string Name;
        /// <summary>
        /// Arguments sent to the service when it is started
        /// </summary>
        public string[] Arguments;

        /// <summary>
        /// Only the name is set here; Arguments stays null until a caller assigns it.
        /// </summary>
        public StartService(string name)
        {
            Name = name;
        }
    }
}
