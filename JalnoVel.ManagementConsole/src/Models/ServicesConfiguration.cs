/*
 * Wraps the grouped service lists in a single Services property, so they sit one level below this
 * object.
 */
namespace JalnoVel.ManagementConsole.Models
{
    public class ServicesConfiguration
    {
        public Services Services { get; set; }
    }
}
