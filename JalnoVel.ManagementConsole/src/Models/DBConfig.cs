/*
 * Holds one connection string in a settable property, with no default or validation.
 */
namespace JalnoVel.ManagementConsole.Models
{
    public class DBConfig
    {
        public string ConnectionString { get; set; }
    }
}
