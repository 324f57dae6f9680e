using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using JalnoVel.Core;
using JalnoVel.Workflow;
using Newtonsoft.Json.Linq;
using Xunit;
using BusinessLogic = JalnoVel.Workflow.BusinessLogic;
using Step = JalnoVel.Workflow.Task;

namespace JalnoVelTests
{
    /// <summary>
    /// Workflows end to end: the Workflow service started as mono-service starts it, with
    /// workflows published through JalnoVelClient.
    /// </summary>
    public class WorkflowTests
    {
        /// <summary>
        /// Registered once and shared by every test as the step that changes nothing.
        /// </summary>
        private static readonly int passthrough = Db.Task("Workflow.Passthrough", null);

        /// <summary>
        /// Null properties and an empty next list stay null, not an empty object or list.
        /// </summary>
        private static Step Task(string identifier, int taskID, object properties = null, params string[] next) => new Step
        {
            Identifier = identifier,
            TaskID = taskID,
            TaskProperties = properties == null ? null : JObject.FromObject(properties),
            Next = next.Length == 0 ? null : next.ToList(),
        };

        /// <summary>
        /// Tasks holds only the steps after Start, so Tasks[0] is the second step given.
        /// </summary>
        private static BusinessLogic Logic(Step start, params Step[] tasks) => new BusinessLogic { Start = start, Tasks = tasks.ToList() };

        /// <summary>
        /// Runs the Workflow service for the scenario's domain until the check holds, through an
        /// outage of the named table first if one is given.
        /// </summary>
        private static void Run(Scenario flow, Func<bool> done, string outage = null)
        {
            var service = new WorkflowService();
            Db.Start(service, Db.ConnectionString, flow.Domain);
            try
            {
                // The outage begins after the service has started, so the service has to get
                // through it on its own.
                if (outage != null)
                {
                    Db.Outage(outage);
                }
                Assert.True(Db.Until(done));
            }
            finally
            {
                // The service is stopped even when the check times out, so it cannot keep running
                // into later tests.
                Db.Stop(service);
            }
        }

        private static List<JObject> Events(string typeName) =>
            Db.Rows("SELECT h.Event FROM history h JOIN workflowtype t ON t.idWorkflowType = h.idWorkflowType WHERE t.Name = @p0 ORDER BY h.idHistory", typeName).Select(JObject.Parse).ToList();

        /// <summary>
        /// Success is stored as a string token (see the check in the first workflow test); the int
        /// cast parses it.
        /// </summary>
        private static bool Completed(string typeName, string step, int count = 1) =>
            Events(typeName).Count(e => (string)e["StepID"] == step && (int)e["Success"] == 1) >= count;

        /// <summary>
        /// Finished workflows leave no row here, so 0 means none is still waiting.
        /// </summary>
        private static int Pending(string type) => Db.Count("SELECT COUNT(*) FROM workflow w JOIN workflowtype t ON t.idWorkflowType = w.idWorkflowType WHERE t.Name = @p0", type);

        [Fact]
        public void AWorkflowRunsEveryStepToItsEnd()
        {
            string xml = Path.Combine(Db.TempFolder(), "out.xml");
            var flow = Scenario.Workflow(Logic(Task("A", passthrough, null, "B"),
                Task("B", Db.Task("Workflow.XmlWriter", null), new { FileName = xml }, "C"),
                Task("C", Db.Task("Workflow.MySqlDataConnector", null), new { ConnectionString = Db.ConnectionString, CommandText = "SELECT 5 AS five" })));
            flow.Client.PublishWorkflow(flow.Domain, flow.Type, flow.Publisher, "secret", "{\"order\":1}", null);

            Run(flow, () => Completed(flow.Type, "C"));
            var events = Events(flow.Type);
            // The first event, with no StepID, is the publish itself, before any step runs.
            Assert.Equal(new[] { null, "A", "B", "C" }, events.Select(e => (string)e["StepID"]).ToArray());
            Assert.Equal(1, (int)events.Last()["WorkflowCompleted"]);
            Assert.All(events, e => Assert.Equal(JTokenType.String, e["Success"].Type));
            Assert.Equal(0, Pending(flow.Type));
            Assert.Equal("<Root><order>1</order></Root>", File.ReadAllText(xml));
            string body = Db.Rows("SELECT h.Body FROM history h WHERE h.idWorkflowType = @p0 ORDER BY h.idHistory DESC LIMIT 1", flow.TypeID).Single();
            // The last history body holds C's query rows under "C".
            Assert.Equal(5, (int)JObject.Parse(body)["C"][0]["Fields"]["five"]);
        }

        [Fact]
        public void RunWorkflowReturnsTheResponseOfTheNamedStep()
        {
            var flow = Scenario.Workflow(Logic(Task("A", passthrough, null, "B"),
                Task("B", Db.Task("Workflow.MySqlDataConnector", null), new { ConnectionString = Db.ConnectionString, CommandText = "SELECT 'ok' AS answer" })));
            var service = new WorkflowService();
            Db.Start(service, Db.ConnectionString, flow.Domain);
            try
            {
                // RunWorkflow waits for step B's response, so the service has to be running
                // already.
                var response = flow.Client.RunWorkflow(flow.Domain, flow.Type, flow.Publisher, "secret", "{\"q\":1}", null, "B");
                Assert.Equal("ok", (string)JObject.Parse(response.Body)["B"][0]["Fields"]["answer"]);
                Assert.Equal(flow.Publisher, (string)JObject.Parse(response.CustomProperties)["PublisherIdentity"]);
                // SyncWorkflowRunner gets the same response from inside a task.
                var runner = ((IWorkflowTask)new JalnoVel.Core.Tasks.Workflow.SyncWorkflowRunner()).Run(new TaskMessage { MessageBodyJson = "{\"q\":2}" }, JObject.FromObject(new
                {
                    Db.ConnectionString, ApplicationDomainName = flow.Domain, WorkflowTypeName = flow.Type, PublisherIdentity = flow.Publisher, PublisherSecret = "secret", StepIdentifier = "B",
                }).ToString());
                Assert.Equal(TaskStatus.Success, runner.Status);
            }
            finally
            {
                Db.Stop(service);
            }
        }

        [Fact]
        public void RunConditionsPickTheNextStepAndASplitterMakesOneBranchPerRow()
        {
            var condition = new Func<string, JObject>(kind => JObject.FromObject(new { Evaluator = "#valueof($.MessageBody.kind)", Evaluated = kind, Operator = "stringequals" }));
            var routed = Logic(Task("A", passthrough, null, "B", "C"), Task("B", passthrough), Task("C", passthrough));
            // Tasks[0] is B and Tasks[1] is C, so kind "c" runs only C, and B must never appear.
            routed.Tasks[0].RunCondition = condition("b");
            routed.Tasks[1].RunCondition = condition("c");
            // UNION yields two rows, so D runs once per row, with split ids 1.1 and 1.2.
            var split = Logic(Task("S", Db.Task("Workflow.MySqlDataRowReader", null), new { ConnectionString = Db.ConnectionString, CommandText = "SELECT 1 AS n UNION SELECT 2" }, "D"),
                Task("D", passthrough));
            // A forks to B and C. C must start from A's output, not from B's.
            var fork = Logic(Task("A", passthrough, null, "B", "C"), Task("B", Db.Task("Workflow.MySqlDataConnector", null), new { Db.ConnectionString, CommandText = "SELECT 1 AS one" }),
                Task("C", passthrough));
            var flow = Scenario.Workflow(routed, split, fork);
            flow.Client.PublishWorkflow(flow.Domain, flow.Types[0], flow.Publisher, "secret", "{\"kind\":\"c\"}", null);
            flow.Client.PublishWorkflow(flow.Domain, flow.Types[1], flow.Publisher, "secret", "{\"kind\":\"s\"}", null);
            flow.Client.PublishWorkflow(flow.Domain, flow.Types[2], flow.Publisher, "secret", "{\"kind\":\"f\"}", null);

            Run(flow, () => Completed(flow.Types[0], "C") && Completed(flow.Types[1], "D", 2) && Completed(flow.Types[2], "C"));
            // Both next steps of A start from A's output, each after A.
            string forked = Db.Rows("SELECT CONCAT(Body, ' after ', JSON_VALUE(CustomProperties, '$.LastExecutedTask')) FROM history WHERE idWorkflowType = @p0 AND JSON_VALUE(Event, '$.StepID') = 'C'", flow.TypeID + 2).Single();
            Assert.Equal("{\"kind\":\"f\"} after A", forked);
            Assert.DoesNotContain(Events(flow.Types[0]), e => (string)e["StepID"] == "B");
            var branches = Db.Rows("SELECT CONCAT(h.SplitID, ':', JSON_VALUE(h.Body, '$.S.Fields.n')) FROM history h WHERE h.idWorkflowType = @p0 AND JSON_VALUE(h.Event, '$.StepID') = 'D'", flow.TypeID + 1);
            Assert.Equal(new[] { "1.1:1", "1.2:2" }, branches.OrderBy(b => b).ToArray());
            Assert.Equal(0, Pending(flow.Types[1]));
        }

        [Fact]
        public void FailedStepsAreRetriedThenOrphanedOrHandled()
        {
            // Given no properties, the XmlWriter fails on every run.
            int failing = Db.Task("Workflow.XmlWriter", null);
            string notice = Path.Combine(Db.TempFolder(), "notice.json");
            Db.Source.CreateTransformer("{\"#\":[\"#copy($)\"],\"handled\":true}", Db.ConnectionString);
            var transformer = Task("H", Db.Task("ErrorHandler.JsonTransformer", null), new { TransformerID = Db.LastId("transformer") });
            string splitNotice = Path.Combine(Db.TempFolder(), "split.json");
            // The query reads a missing table, so the splitter fails and its OnFailure step N
            // runs.
            var splitter = Logic(Task("S", Db.Task("Workflow.MySqlDataRowReader", null), new { ConnectionString = Db.ConnectionString, CommandText = "SELECT * FROM missing" }, "D"), Task("D", passthrough),
                Task("N", Db.Task("ErrorNotification.JsonWriter", null), new { FileName = splitNotice }));
            splitter.OnFailure = "N";
            var retried = Logic(Task("A", passthrough, null, "B"), Task("B", failing));
            // Tasks[0] is B, the failing step.
            retried.Tasks[0].TaskRetries = 2;
            var handled = Logic(Task("A", passthrough, null, "B"), Task("B", failing, null, "C"), Task("C", passthrough), transformer);
            handled.Tasks[0].OnFailure = "H";
            var notified = Logic(Task("A", passthrough, null, "B"), Task("B", failing), Task("N", Db.Task("ErrorNotification.JsonWriter", null), new { FileName = notice }));
            notified.OnFailure = "N";
            var handledLast = Logic(Task("A", passthrough, null, "B"), Task("B", failing), transformer);
            handledLast.Tasks[0].OnFailure = "H";
            // Task id -1 is not registered.
            var unregistered = Logic(Task("A", passthrough, null, "B"), Task("B", -1));
            var flow = Scenario.Workflow(splitter, retried, handled, notified, handledLast, unregistered);
            foreach (string type in flow.Types)
            {
                flow.Client.PublishWorkflow(flow.Domain, type, flow.Publisher, "secret", "{\"n\":1}", null);
            }

            // The orphans expected are the splitter, retried, notified and unregistered flows
            // (offsets 0, 1, 3 and 5). Handled and handledLast instead finish through H.
            Run(flow, () => Db.Count("SELECT COUNT(*) FROM workflow WHERE Orphan = 1 AND idWorkflowType IN (@p0, @p1, @p2, @p3)", flow.TypeID, flow.TypeID + 1, flow.TypeID + 3, flow.TypeID + 5) == 4
                && Completed(flow.Types[2], "H") && Completed(flow.Types[2], "C") && Completed(flow.Types[4], "H"), outage: "workflow");
            string Error(int typeID) => (string)JObject.Parse(Db.Rows("SELECT CustomProperties FROM workflow WHERE idWorkflowType = @p0", typeID).Single())["Error"];
            Assert.Contains("missing", Error(flow.TypeID));
            Assert.Equal("{\"n\":1}", File.ReadAllText(splitNotice));
            // A step whose task is not registered is kept, orphaned after A with its error.
            Assert.Equal("A", Db.Rows("SELECT StepID FROM workflow WHERE idWorkflowType = @p0", flow.TypeID + 5).Single());
            Assert.NotEmpty(Error(flow.TypeID + 5));
            string handledBody = Db.Rows("SELECT Body FROM history WHERE idWorkflowType = @p0 AND JSON_VALUE(Event, '$.StepID') = 'C'", flow.TypeID + 2).Single();
            Assert.True((bool)JObject.Parse(handledBody)["handled"]);
            Assert.Equal(1, (int)Events(flow.Types[4]).Last()["WorkflowCompleted"]);
            var retries = Events(flow.Types[1]).Where(e => (string)e["StepID"] == "B").ToList();
            // With TaskRetries 2, B is orphaned on its second failure: Retries goes 1 then 2, and
            // Orphan goes 0 then 1.
            Assert.Equal(new[] { 1, 2 }, retries.Select(e => (int)e["Retries"]).ToArray());
            Assert.Equal(new[] { 0, 1 }, retries.Select(e => (int)e["Orphan"]).ToArray());
            Assert.Contains("XmlWriter", Error(flow.TypeID + 1));
            Assert.Equal(0, Pending(flow.Types[2]));
            Assert.Equal("{\"n\":1}", File.ReadAllText(notice));
            // The notified flow ends on its failure step N.
            Assert.Equal("N", (string)Events(flow.Types[3]).Last()["StepID"]);
        }

        [Fact]
        public void OutgoingStepsParkWorkflowsUntilTheyAreRestarted()
        {
            var server = new Server("");
            var parked = Logic(Task("O", Db.Task("Outgoing.RESTConnector", null), new { server.Url, Method = "GET" }, "P"), Task("P", passthrough));
            var starter = Logic(Task("R", Db.Task("Workflow.DependentWorkflowStarter", null), null));
            var flow = Scenario.Workflow(parked, starter);
            // Properties are set after Scenario.Workflow because they need flow.Publisher;
            // UpdateWorkflowType then stores them for the starter type, TypeID + 1.
            starter.Start.TaskProperties = JObject.FromObject(new { ConnectionString = Db.ConnectionString, PublisherIdentity = flow.Publisher, PublisherSecret = "secret", CustomPropertyName = "Order", CustomPropertyValue = "3" });
            Db.Source.UpdateWorkflowType(flow.TypeID + 1, Newtonsoft.Json.JsonConvert.SerializeObject(starter), Db.ConnectionString);
            var properties = new Dictionary<string, string>();
            // Three parked workflows, told apart by the Order property from 1 to 3.
            for (int order = 1; order <= 3; order++)
            {
                properties["Order"] = order.ToString();
                flow.Client.PublishWorkflow(flow.Domain, flow.Type, flow.Publisher, "secret", "{\"step\":\"first\"}", properties);
            }
            string Workflow(int order) => Db.Rows("SELECT idWorkflow FROM history WHERE idWorkflowType = @p0 AND JSON_VALUE(CustomProperties, '$.Order') = @p1 LIMIT 1", flow.TypeID, order.ToString()).Single();

            var service = new WorkflowService();
            Db.Start(service, Db.ConnectionString, flow.Domain);
            try
            {
                // An outgoing step parks its workflow as an orphan only after sending its request,
                // so three orphans mean three requests.
                Assert.Equal(3, Db.WaitFor(3, "SELECT COUNT(*) FROM workflow WHERE idWorkflowType = @p0 AND Orphan = 1", flow.TypeID));
                Assert.Equal(3, server.Requests.Count);
                // Each workflow is restarted a different way with its own body: by id, by
                // property, and through the dependent starter, which looks for Order 3.
                flow.Client.RestartWorkflow(flow.Publisher, "secret", "{\"step\":\"restarted\"}", Workflow(1));
                flow.Client.RestartWorkflowsByProperty(flow.Publisher, "secret", "Order", "2", "{\"step\":\"by property\"}");
                flow.Client.PublishWorkflow(flow.Domain, flow.Types[1], flow.Publisher, "secret", "{\"step\":\"dependent\"}", null);
                Assert.True(Db.Until(() => Completed(flow.Type, "P", 3)));
            }
            finally
            {
                Db.Stop(service);
                server.Dispose();
            }
            var bodies = Db.Rows("SELECT CONCAT(JSON_VALUE(CustomProperties, '$.Order'), ':', JSON_VALUE(Body, '$.step')) FROM history WHERE idWorkflowType = @p0 AND JSON_VALUE(Event, '$.StepID') = 'P'", flow.TypeID);
            Assert.Equal(new[] { "1:restarted", "2:by property", "3:dependent" }, bodies.OrderBy(b => b).ToArray());
            // A wrong secret surfaces as the database's exception from the client.
            Assert.Throws<MySql.Data.MySqlClient.MySqlException>(() => flow.Client.RestartWorkflow(flow.Publisher, "wrong", "{}", Workflow(1)));
        }

        [Fact]
        public void WaitingStepsGoOnOnceTheirIncomingTaskSucceeds()
        {
            // Registers IncomingReply from this test assembly as a task.
            Db.Source.CreateTask("JalnoVel.Tests", typeof(IncomingReply).FullName, "1.0.0.0", null, Db.ConnectionString);
            var waiting = Logic(Task("A", passthrough, null, "B"), Task("B", passthrough));
            waiting.Start.IncommingTaskID = Db.LastId("task");
            waiting.Start.IncommingTaskProperties = JObject.FromObject(new { Reply = "{\"answer\":\"yes\"}" });
            var flow = Scenario.Workflow(waiting);
            // Calls is static, so it is reset before this workflow runs.
            IncomingReply.Calls = 0;
            flow.Client.PublishWorkflow(flow.Domain, flow.Type, flow.Publisher, "secret", "{\"question\":1}", null);

            Run(flow, () => Completed(flow.Type, "B"));
            // The first call is refused, so B can only run after a second call.
            Assert.True(IncomingReply.Calls >= 2);
            string body = Db.Rows("SELECT Body FROM history WHERE idWorkflowType = @p0 AND JSON_VALUE(Event, '$.StepID') = 'B'", flow.TypeID).Single();
            Assert.Equal("yes", (string)JObject.Parse(body)["answer"]);
        }

        [Fact]
        public void AStepPublishesAnotherWorkflow()
        {
            var second = Logic(Task("Z", passthrough));
            var first = Logic(Task("A", Db.Task("Workflow.WorkflowPublisher", null), null));
            var flow = Scenario.Workflow(second, first);
            first.Start.TaskProperties = JObject.FromObject(new { ConnectionString = Db.ConnectionString, ApplicationDomainName = flow.Domain, WorkflowTypeName = flow.Types[0],
                PublisherIdentity = flow.Publisher, PublisherSecret = "secret", CustomProperties = new { Origin = "first" } });
            // The publisher step's properties need flow.Types[0], so they are stored after the
            // types exist.
            Db.Source.UpdateWorkflowType(flow.TypeID + 1, Newtonsoft.Json.JsonConvert.SerializeObject(first), Db.ConnectionString);
            flow.Client.PublishWorkflow(flow.Domain, flow.Types[1], flow.Publisher, "secret", "{\"n\":1}", null);

            Run(flow, () => Completed(flow.Types[0], "Z"));
            string properties = Db.Rows("SELECT CustomProperties FROM history WHERE idWorkflowType = @p0 LIMIT 1", flow.TypeID).Single();
            Assert.Equal("first", (string)JObject.Parse(properties)["Origin"]);
        }
    }

    /// <summary>
    /// The user's incoming task for the waiting test: refuses its first call, then replies with
    /// the body its task properties name.
    /// </summary>
    public class IncomingReply : IIncommingTask
    {
        /// <summary>
        /// Static, so the count holds across instances; it is raised with Interlocked because the
        /// service may call from other threads.
        /// </summary>
        public static int Calls;

        public TaskMessage Run(string taskPropertiesJson)
        {
            // Only the first call fails; every later call replies with Success.
            bool ready = Interlocked.Increment(ref Calls) > 1;
            return new TaskMessage
            {
                Status = ready ? TaskStatus.Success : TaskStatus.Failure,
                MessageBodyJson = (string)JObject.Parse(taskPropertiesJson)["Reply"],
            };
        }
    }
}
