using System.Collections.Generic;
using System.Linq;
using JalnoVel.ManagementConsole.DataSource;
using JalnoVel.ManagementConsole.DbModels;
using MySql.Data.MySqlClient;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

namespace JalnoVelTests
{
    /// <summary>
    /// The console's jobs through MySqlDataSource, the class below its windows, and the rules the
    /// stored procedures of Database.sql rest on.
    /// </summary>
    public class ConsoleDataSourceTests
    {
        private readonly MySqlDataSource source = Db.Source;
        private readonly string cs = Db.ConnectionString;

        /// <summary>
        /// The data source returns rows as objects. A row of another type throws
        /// InvalidCastException here.
        /// </summary>
        private static List<T> Of<T>(List<object> items) => items.Cast<T>().ToList();

        [Fact]
        public void FirstRunConfigurationMakesAWorkingDatabase()
        {
            // The database must exist before Database.sql runs in it, and must be configured
            // before Connect.
            string name = Db.Unique("firstrun");
            source.CreateDatabase(name, Db.Server);
            source.ConfigureDatabase("Database.sql", Db.Server + ";Database=" + name);
            source.Connect(Db.Server + ";Database=" + name);

            // These are the exact counts of tables and routines that Database.sql makes. Adding
            // either to the script changes them.
            Assert.Equal(14, Db.Count("SELECT COUNT(*) FROM information_schema.tables WHERE table_schema = @p0", name));
            Assert.Equal(25, Db.Count("SELECT COUNT(*) FROM information_schema.routines WHERE routine_schema = @p0", name));
            Db.Scalar("DROP DATABASE `" + name + "`");
            // Connect opens a real connection, so a dropped database makes it throw.
            Assert.ThrowsAny<MySqlException>(() => source.Connect(Db.Server + ";Database=" + name));
        }

        [Fact]
        public void ConfigurationObjectsAreCreatedListedUpdatedAndRemoved()
        {
            // Unique names keep this test clear of rows that earlier runs left in the shared
            // database.
            string domain = Db.Unique("domain"), type = Db.Unique("type"), identity = Db.Unique("id");
            source.CreateApplicationDomain(domain, cs);
            var appDomain = Of<ApplicationDomain>(source.GetApplicationDomains(cs)).Single(d => d.Name == domain);
            source.CreateMessageType(domain, type, cs);
            var messageType = Of<MessageType>(source.GetMessageTypes(cs)).Single(m => m.Name == type);
            Assert.Equal(appDomain.idApplicationDomain, messageType.idApplicationDomain);
            source.CreatePublisher(identity, "p-secret", cs);
            var publisher = Of<Publisher>(source.GetPublishers(cs)).Single(p => p.Name == identity);
            Assert.Equal("p-secret", publisher.Secret);
            source.CreateSubscriber(identity, "s-secret", cs);
            var subscriber = Of<Subscriber>(source.GetSubscribers(cs)).Single(s => s.Name == identity);

            int plainTask = Db.Task("Workflow.Passthrough", null);
            int task = Db.Task("Publisher.JsonReader", "{\"FileName\":\"a.json\"}");
            var tasks = Of<Task>(source.GetTasks(cs));
            // A task made with null properties reads back as null.
            Assert.Null(tasks.Single(t => t.idTask == plainTask).TaskProperties);
            source.UpdateTaskProperties(task, "{\"FileName\":\"b.json\"}", cs);
            Assert.Equal("b.json", (string)JObject.Parse(Of<Task>(source.GetTasks(cs)).Single(t => t.idTask == task).TaskProperties)["FileName"]);

            source.CreateListener(task, messageType.idMessageType, cs);
            var listener = Of<Listener>(source.GetListeners(cs)).Single(l => l.idMessageType == messageType.idMessageType);
            Assert.Equal(task, listener.idTask);
            // 0 stands for "none": the first publication has only a publisher, and the second has
            // only a task.
            source.CreatePublication(0, messageType.idMessageType, publisher.idPublisher, cs);
            source.CreatePublication(task, messageType.idMessageType, 0, cs);
            var publications = Of<Publication>(source.GetPublications(cs)).Where(p => p.idMessageType == messageType.idMessageType).ToList();
            Assert.Contains(publications, p => p.idPublisher == publisher.idPublisher && p.idTask == 0);
            Assert.Contains(publications, p => p.idTask == task && p.idPublisher == 0);
            string condition = "{\"Evaluator\":\"#valueof($.Body.a)\",\"Evaluated\":\"1\",\"Operator\":\"stringequals\"}";
            source.CreateSubscription(0, messageType.idMessageType, subscriber.idSubscriber, condition, cs);
            var subscription = Of<Subscription>(source.GetSubscriptions(cs)).Single(s => s.idMessageType == messageType.idMessageType);
            Assert.Equal(subscriber.idSubscriber, subscription.idSubscriber);
            Assert.Equal("stringequals", (string)JObject.Parse(subscription.ConditionExpression)["Operator"]);

            // The workflow is stored as serialized BusinessLogic. GetWorkflows hands it back as
            // parsed JSON, indexed by property name.
            var logic = new JalnoVel.Workflow.BusinessLogic { Start = new JalnoVel.Workflow.Task { Identifier = "FirstTask", TaskID = plainTask } };
            string wfName = Db.Unique("wf");
            source.CreateWorkflow(wfName, domain, JsonConvert.SerializeObject(logic), cs);
            var workflowType = Of<WorkflowType>(source.GetWorkflows(cs)).Single(w => w.Name == wfName);
            Assert.Equal("FirstTask", (string)workflowType.BusinessLogic["Start"]["Identifier"]);
            logic.TaskRetries = 3;
            source.UpdateWorkflowType(workflowType.idWorkflowType, JsonConvert.SerializeObject(logic), cs);
            Assert.Equal(3, (int)Of<WorkflowType>(source.GetWorkflows(cs)).Single(w => w.Name == wfName).BusinessLogic["TaskRetries"]);

            source.CreateTransformer("{ \"#\": [ \"#copy($)\" ]}", cs);
            // The newest transformer is the one with the highest ID.
            var transformer = source.GetTransformers(cs).OrderBy(t => t.ID).Last();
            source.UpdateTransformer(transformer.ID, "{\"x\":\"#valueof($.a)\"}", cs);
            Assert.Equal("{\"x\":\"#valueof($.a)\"}", source.GetTransformers(cs).Single(t => t.ID == transformer.ID).TransformerJson);

            // Removal runs in reverse order of creation, so each row goes before the rows it
            // names.
            source.RemoveTransformer(transformer.ID, cs);
            source.RemoveWF(workflowType.idWorkflowType, cs);
            source.RemoveSubscription(subscription.idSubscription, cs);
            publications.ForEach(p => source.RemovePublication(p.idPublication, cs));
            source.RemoveListener(listener.idListener, cs);
            source.RemoveTask(task, cs);
            source.RemoveSubscriber(subscriber.idSubscriber, cs);
            source.RemovePublisher(publisher.idPublisher, cs);
            source.RemoveMessageType(messageType.idMessageType, cs);
            source.RemoveApplicationDomain(appDomain.idApplicationDomain, cs);
            Assert.DoesNotContain(source.GetTransformers(cs), t => t.ID == transformer.ID);
            Assert.DoesNotContain(Of<WorkflowType>(source.GetWorkflows(cs)), w => w.Name == wfName);
            Assert.DoesNotContain(Of<Subscription>(source.GetSubscriptions(cs)), s => s.idSubscription == subscription.idSubscription);
            Assert.DoesNotContain(Of<Publication>(source.GetPublications(cs)), p => p.idMessageType == messageType.idMessageType);
            Assert.DoesNotContain(Of<Listener>(source.GetListeners(cs)), l => l.idListener == listener.idListener);
            Assert.DoesNotContain(Of<Task>(source.GetTasks(cs)), t => t.idTask == task);
            Assert.DoesNotContain(Of<Subscriber>(source.GetSubscribers(cs)), s => s.Name == identity);
            Assert.DoesNotContain(Of<Publisher>(source.GetPublishers(cs)), p => p.Name == identity);
            Assert.DoesNotContain(Of<MessageType>(source.GetMessageTypes(cs)), m => m.Name == type);
            Assert.DoesNotContain(Of<ApplicationDomain>(source.GetApplicationDomains(cs)), d => d.Name == domain);
        }

        [Fact]
        public void MessagesAndWorkflowsAreTrackedAndCanBeOrphanedOrRestarted()
        {
            // Clearing message history lets the test check that the orphaned message's ID is the
            // one that appears.
            Db.Scalar("DELETE FROM history WHERE idMessage IS NOT NULL");
            Assert.Empty(source.GetMessageIDsFromHistory(cs));
            var bus = Scenario.Messaging(subscribers: 1);
            bus.Client.PublishMessage(bus.Domain, bus.Type, bus.Publisher, "secret", "{\"n\":1}", new Dictionary<string, string> { { "k", "v" } });
            var active = Of<ActiveMessage>(source.GetActiveMessages(cs)).Single(m => m.idMessageType == bus.TypeID);
            Assert.Equal("v", (string)active.CustomProperties["k"]);
            // Orphaning moves the message from the active list to the orphans. History then
            // records Published and Orphaned, in that order.
            source.SetMessageOrphan(active.UniqueID, cs);
            Assert.DoesNotContain(Of<ActiveMessage>(source.GetActiveMessages(cs)), m => m.UniqueID == active.UniqueID);
            Assert.Equal(1, (int)Of<OrphanedMessage>(source.GetOrphans(cs)).Single(o => o.idMessage == active.idMessage).Body["n"]);
            Assert.Contains(active.idMessage, source.GetMessageIDsFromHistory(cs));
            var messageHistory = source.GetMessageHistory(active.idMessage, cs);
            Assert.Equal(new[] { "Published", "Orphaned" }, messageHistory.Select(h => (string)h.Event["Event"]).ToArray());

            var flow = Scenario.Workflow(new JalnoVel.Workflow.BusinessLogic { Start = new JalnoVel.Workflow.Task { Identifier = "A", TaskID = 1 } });
            flow.Client.PublishWorkflow(flow.Domain, flow.Type, flow.Publisher, "secret", "{\"n\":1}", null);
            var step = Of<ActiveWorkflow>(source.GetActiveWorkflows(cs)).Single(w => w.idWorkflowType == flow.TypeID);
            // A freshly published workflow has no step yet, and its split starts at "1".
            Assert.Null(step.StepID);
            Assert.Equal("1", step.SplitID);
            // Retries is set to 2, so the restart is shown resetting it to 0.
            Db.Scalar("UPDATE workflow SET Orphan = 1, Retries = 2 WHERE UniqueID = @p0", step.UniqueID);
            Assert.Contains(Of<ActiveWorkflow>(source.GetOrphanWorkflows(cs)), w => w.UniqueID == step.UniqueID);
            // Restarting replaces the body and resets Retries to 0.
            source.RestartWorkflow(step.UniqueID, "{\"n\":2}", cs);
            var restarted = Of<ActiveWorkflow>(source.GetActiveWorkflows(cs)).Single(w => w.UniqueID == step.UniqueID);
            Assert.Equal(0, restarted.Retries);
            Assert.Equal(2, (int)restarted.Body["n"]);
            Assert.Contains(step.idWorkflow, source.GetWorkflowIDsFromHistory(cs));
            var workflowHistory = source.GetWorkflowHistory(step.idWorkflow, cs).Single();
            Assert.Equal(1, (int)workflowHistory.Event["Success"]);
            // The workflow was published with null properties, so the only custom property is the
            // PublisherIdentity that the procedure adds.
            Assert.Equal("PublisherIdentity", ((JObject)workflowHistory.CustomProperties).Properties().Single().Name);
        }

        [Fact]
        public void ProceduresRefuseWrongCallersAndDeliverOneRowPerSubscription()
        {
            var bus = Scenario.Messaging(subscribers: 2);
            // A wrong secret and a publisher with no publication are refused with different
            // errors. The errors name "secret" and "publication".
            var wrongSecret = Assert.Throws<MySqlException>(() => bus.Client.PublishMessage(bus.Domain, bus.Type, bus.Publisher, "wrong", "{}", null));
            Assert.Contains("secret", wrongSecret.Message);
            source.CreatePublisher(bus.Publisher + "x", "secret", cs);
            var noPublication = Assert.Throws<MySqlException>(() => bus.Client.PublishMessage(bus.Domain, bus.Type, bus.Publisher + "x", "secret", "{}", null));
            Assert.Contains("publication", noPublication.Message);
            Assert.Throws<MySqlException>(() => bus.Client.GetSubscribedMessages(bus.Domain, bus.Type, bus.Subscribers[0], "wrong"));

            bus.Client.PublishMessage(bus.Domain, bus.Type, bus.Publisher, "secret", "{\"n\":1}", null);
            // One publish makes one message row per subscription: 2 subscribers give 2 rows.
            Assert.Equal(2, Db.Count("SELECT COUNT(*) FROM message WHERE idMessageType = @p0", bus.TypeID));
            Assert.Single(bus.Client.GetSubscribedMessages(bus.Domain, bus.Type, bus.Subscribers[0], "secret"));
            // A pull takes the subscriber's row, so a second pull finds nothing and gives null,
            // not an empty list. The other subscriber's row is untouched.
            Assert.Null(bus.Client.GetSubscribedMessages(bus.Domain, bus.Type, bus.Subscribers[0], "secret"));
            Assert.Single(bus.Client.GetSubscribedMessages(bus.Domain, bus.Type, bus.Subscribers[1], "secret"));

            var lonely = Scenario.Messaging(subscribers: 0);
            lonely.Client.PublishMessage(lonely.Domain, lonely.Type, lonely.Publisher, "secret", "{\"n\":2}", null);
            // With no subscription, no message row is made and the message goes to orphan.
            Assert.Equal(0, Db.Count("SELECT COUNT(*) FROM message WHERE idMessageType = @p0", lonely.TypeID));
            Assert.Equal(1, Db.Count("SELECT COUNT(*) FROM orphan WHERE idMessageType = @p0", lonely.TypeID));
        }
    }
}
