using System.Collections.Generic;
using JalnoVel;
using System.Linq;
using JalnoVel.ManagementConsole.DbModels;
using Newtonsoft.Json;

namespace JalnoVelTests
{
    /// <summary>
    /// A fresh application domain configured through the console's data source: a message type
    /// with a publisher and its publication, or a workflow type, with unique names.
    /// </summary>
    class Scenario
    {
        public string Domain = Db.Unique("domain");
        public string Type = Db.Unique("type");
        public string Publisher = Db.Unique("publisher");
        public int TypeID;
        public List<string> Subscribers = new List<string>();
        public List<string> Types = new List<string>();
        public JalnoVelClient Client = new JalnoVelClient(Db.ConnectionString);

        private Scenario()
        {
            Db.Source.CreateApplicationDomain(Domain, Db.ConnectionString);
            Db.Source.CreatePublisher(Publisher, "secret", Db.ConnectionString);
        }

        /// <summary>Subscribers pull through the client; condition applies to each subscription.</summary>
        public static Scenario Messaging(int subscribers, string condition = null)
        {
            var scenario = new Scenario();
            Db.Source.CreateMessageType(scenario.Domain, scenario.Type, Db.ConnectionString);
            scenario.TypeID = Db.Source.GetMessageTypes(Db.ConnectionString).Cast<MessageType>().Single(m => m.Name == scenario.Type).idMessageType;
            Db.Source.CreatePublication(0, scenario.TypeID, Db.LastId("publisher"), Db.ConnectionString);
            for (int i = 0; i < subscribers; i++)
            {
                string identity = Db.Unique("subscriber");
                Db.Source.CreateSubscriber(identity, "secret", Db.ConnectionString);
                Db.Source.CreateSubscription(0, scenario.TypeID, Db.LastId("subscriber"), condition, Db.ConnectionString);
                scenario.Subscribers.Add(identity);
            }
            return scenario;
        }

        /// <summary>One workflow type per business logic, all in the scenario's domain; Types[0] is Type.</summary>
        public static Scenario Workflow(params JalnoVel.Workflow.BusinessLogic[] logics)
        {
            var scenario = new Scenario();
            foreach (var logic in logics)
            {
                string type = scenario.Types.Count == 0 ? scenario.Type : Db.Unique("type");
                Db.Source.CreateWorkflow(type, scenario.Domain, JsonConvert.SerializeObject(logic), Db.ConnectionString);
                scenario.Types.Add(type);
            }
            scenario.TypeID = Db.LastId("workflowType") - logics.Length + 1;
            return scenario;
        }
    }
}
