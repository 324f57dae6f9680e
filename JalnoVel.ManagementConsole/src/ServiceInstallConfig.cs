namespace JalnoVel.ManagementConsole
{
    /// <summary>
    /// Holds the name used when installing the service.
    /// </summary>
    class ServiceInstallConfig
    {
        public string ServiceName { get; set; }
    }
}
