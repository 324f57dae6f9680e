/*
 * Ties a workflow type to an application domain and carries its business logic as a JToken; its
 * own ID is hidden from property browsers.
 */
using Newtonsoft.Json.Linq;
using System.ComponentModel;

namespace JalnoVel.ManagementConsole.DbModels
{
    public class WorkflowType : BaseDbObject
    {
        [Browsable(false)]
        public int idWorkflowType { get; set; }

        [ReadOnly(true)]
        public int idApplicationDomain { get; set; }

        [ReadOnly(true)]
        public JToken BusinessLogic { get; set; }
    }
}
