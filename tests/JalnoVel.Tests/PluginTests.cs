using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using JalnoVel.Core;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;
using CoreTasks = JalnoVel.Core.Tasks;

namespace JalnoVelTests
{
    /// <summary>
    /// The ready plug-ins of 002 beyond the file readers and writers, each called through the
    /// interface that the services call it through.
    /// </summary>
    public class PluginTests
    {
        /// <summary>
        /// Task properties reach each plug-in as a JSON string, so configs are written as anonymous
        /// objects and serialized here.
        /// </summary>
        private static string Props(object config) => JsonConvert.SerializeObject(config);

        /// <summary>
        /// Connector results are appended to the body under the task identifier, so the default
        /// "step" becomes the key asserted below.
        /// </summary>
        private static TaskMessage Message(string body = "{\"n\":1}", string identifier = "step") => new TaskMessage
        {
            MessageBodyJson = body,
            TaskIdentifier = identifier,
            Environment = new JalnoVel.Core.Environment { ConnectionString = Db.ConnectionString },
        };

        /// <summary>
        /// IF NOT EXISTS lets every test and every run share one table and its procedures; tests
        /// keep their rows apart by unique labels.
        /// </summary>
        private static void Table()
        {
            Db.Scalar("CREATE TABLE IF NOT EXISTS plugintest (n INT, label VARCHAR(40))");
            Db.Scalar("CREATE PROCEDURE IF NOT EXISTS plugintest_add(IN in_n INT, IN in_label VARCHAR(40)) INSERT INTO plugintest VALUES (in_n, in_label)");
            Db.Scalar("CREATE PROCEDURE IF NOT EXISTS plugintest_get(IN in_label VARCHAR(40)) SELECT n FROM plugintest WHERE label = in_label ORDER BY n");
        }

        /// <summary>
        /// Rows come back ordered by n so the asserted JSON has a fixed order.
        /// </summary>
        private static object Query(string label) => new { Db.ConnectionString, CommandText = "SELECT n FROM plugintest WHERE label = '" + label + "' ORDER BY n" };

        /// <summary>
        /// nameValues alternate name and value; integer division drops an odd last item. For
        /// example ("in_n", "2", "in_label", x) gives two parameters.
        /// </summary>
        private static object Procedure(string name, params string[] nameValues) => new
        {
            Db.ConnectionString,
            StoredProcedureName = name,
            StoredProcedureParamaters = Enumerable.Range(0, nameValues.Length / 2).Select(i => new { Name = nameValues[2 * i], Value = nameValues[2 * i + 1] }),
        };

        [Fact]
        public void MySqlReadersTurnRowsIntoMessages()
        {
            Table();
            string label = Db.Unique("read");
            // Both rows carry this test's unique label, so other tests' rows never show up in the
            // counts.
            Db.Scalar("INSERT INTO plugintest VALUES (1, @p0), (2, @p0)", label);

            IPublisherTask publisher = new CoreTasks.Publisher.MySqlDataConnector();
            // The publisher wraps all rows in one message under "Records", not one message per
            // row.
            var published = publisher.Run(Props(Query(label))).Single();
            Assert.Equal("{\"Records\":[{\"Fields\":{\"n\":1}},{\"Fields\":{\"n\":2}}]}", published.MessageBodyJson);
            Assert.Equal(2, JObject.Parse(publisher.Run(Props(Procedure("plugintest_get", "in_label", label))).Single().MessageBodyJson)["Records"].Count());
            // With no rows the publisher publishes nothing at all, rather than an empty message.
            Assert.Empty(publisher.Run(Props(Query("none"))));

            IWorkflowTask connector = new CoreTasks.Workflow.MySqlDataConnector();
            // The workflow connector keeps the incoming body and adds the rows as an array under
            // the task identifier.
            var appended = connector.Run(Message(), Props(Procedure("plugintest_get", "in_label", label)));
            Assert.Equal(TaskStatus.Success, appended.Status);
            Assert.Equal("{\"n\":1,\"step\":[{\"Fields\":{\"n\":1}},{\"Fields\":{\"n\":2}}]}", appended.MessageBodyJson);
            // No rows is still Success; the identifier is added with a null value.
            var noRows = connector.Run(Message(), Props(Query("none")));
            Assert.Equal(TaskStatus.Success, noRows.Status);
            Assert.Equal("{\"n\":1,\"step\":null}", noRows.MessageBodyJson);

            // The splitter gives one body per row, each holding a single row object rather than an
            // array.
            IWorkflowSplitterTask splitter = new CoreTasks.Workflow.MySqlDataRowReader();
            var split = splitter.Run(Message(), Props(Query(label)));
            Assert.Equal(new[] { "{\"n\":1,\"step\":{\"Fields\":{\"n\":1}}}", "{\"n\":1,\"step\":{\"Fields\":{\"n\":2}}}" }, split.MessageBodyJson.ToArray());

            IErrorHandlerTask handler = new CoreTasks.ErrorHandler.MySqlDataConnector();
            // The handler appends just as the workflow connector does, here under "lookup".
            var handled = handler.Run(Message("{\"a\":true}", "lookup"), Props(Query(label)));
            Assert.Equal(2, (int)JObject.Parse(handled.MessageBodyJson)["lookup"][1]["Fields"]["n"]);
            Assert.Equal("{\"a\":true,\"lookup\":null}", handler.Run(Message("{\"a\":true}", "lookup"), Props(Query("none"))).MessageBodyJson);
        }

        [Fact]
        public void MySqlWritersRunTheirCommandOrProcedure()
        {
            Table();
            string label = Db.Unique("write");
            ISubscriberTask subscriber = new CoreTasks.Subscriber.MySqlDataWriter();
            subscriber.Run(Message(), Props(new { Db.ConnectionString, CommandText = "INSERT INTO plugintest VALUES (1, '" + label + "')" }));
            IWorkflowTask workflow = new CoreTasks.Workflow.MySqlDataWriter();
            Assert.Equal(TaskStatus.Success, workflow.Run(Message(), Props(Procedure("plugintest_add", "in_n", "2", "in_label", label))).Status);
            IErrorHandlerTask handler = new CoreTasks.ErrorHandler.MySqlDataWriter();
            Assert.Equal(TaskStatus.Success, handler.Run(Message(), Props(Procedure("plugintest_add", "in_n", "3", "in_label", label))).Status);
            IErrorNotificationTask notification = new CoreTasks.ErrorNotification.MySqlDataWriter();
            notification.Run(Message(), Props(Procedure("plugintest_add", "in_n", "4", "in_label", label)));

            // Each of the four writers adds one row, with n = 1, 2, 3 and 4, so the sum is 10 only
            // if every one of them ran once.
            Assert.Equal(10, Db.Count("SELECT SUM(n) FROM plugintest WHERE label = @p0", label));
        }

        [Fact]
        public void MySqlTasksRefuseNeitherOrBothCommandForms()
        {
            // The first config names neither CommandText nor StoredProcedureName, the second names
            // both; every MySQL task must refuse each.
            foreach (var config in new object[] { new { Db.ConnectionString }, new { Db.ConnectionString, CommandText = "SELECT 1", StoredProcedureName = "plugintest_get" } })
            {
                string props = Props(config);
                // Tasks that return a message report the refusal as a Failure status.
                Assert.Equal(TaskStatus.Failure, ((IPublisherTask)new CoreTasks.Publisher.MySqlDataConnector()).Run(props).Single().Status);
                Assert.Equal(TaskStatus.Failure, ((IWorkflowTask)new CoreTasks.Workflow.MySqlDataConnector()).Run(Message(), props).Status);
                Assert.Equal(TaskStatus.Failure, ((IWorkflowSplitterTask)new CoreTasks.Workflow.MySqlDataRowReader()).Run(Message(), props).Status);
                Assert.Equal(TaskStatus.Failure, ((IWorkflowTask)new CoreTasks.Workflow.MySqlDataWriter()).Run(Message(), props).Status);
                Assert.Equal(TaskStatus.Failure, ((IErrorHandlerTask)new CoreTasks.ErrorHandler.MySqlDataConnector()).Run(Message(), props).Status);
                var refused = ((IErrorHandlerTask)new CoreTasks.ErrorHandler.MySqlDataWriter()).Run(Message(), props);
                Assert.Contains("CommandText or StoredProcedureName", refused.ErrorMessage);
                // Subscriber and notification tasks are asserted to throw instead.
                Assert.ThrowsAny<Exception>(() => ((ISubscriberTask)new CoreTasks.Subscriber.MySqlDataWriter()).Run(Message(), props));
                Assert.ThrowsAny<Exception>(() => ((IErrorNotificationTask)new CoreTasks.ErrorNotification.MySqlDataWriter()).Run(Message(), props));
            }
        }

        [Fact]
        public void RestTasksSendTheirRequestAndUseTheResponse()
        {
            // The answer contains quotes so the checks show it is stored as a JSON string rather
            // than parsed.
            using (var server = new Server("say \"hi\""))
            {
                var headers = new Dictionary<string, string> { { "X-Key", "k1" } };
                var published = ((IPublisherTask)new CoreTasks.Publisher.RESTConnector()).Run(Props(new { server.Url, Method = "POST", Headers = headers, Body = "{\"q\":1}" })).Single();
                Assert.Equal("say \"hi\"", (string)JObject.Parse(published.MessageBodyJson)["WebResponse"]);
                ((ISubscriberTask)new CoreTasks.Subscriber.RESTConnector()).Run(Message(), Props(new { server.Url, Method = "PUT", Headers = headers, Body = "{\"q\":2}" }));
                ((IOutgoingTask)new CoreTasks.Outgoing.RESTConnector()).Run(Message(), Props(new { server.Url, Method = "GET", Headers = headers }));
                var handled = ((IErrorHandlerTask)new CoreTasks.ErrorHandler.RESTConnector()).Run(Message(), Props(new { server.Url, Method = "GET" }));
                Assert.Equal("say \"hi\"", (string)JObject.Parse(handled.MessageBodyJson)["step"]);
                IErrorNotificationTask notification = new CoreTasks.ErrorNotification.RESTConnector();
                notification.Run(Message("{\"failed\":true}"), Props(new { server.Url, Method = "POST" }));
                notification.Run(Message("{\"failed\":true}"), Props(new { server.Url, Method = "POST", Body = "{\"alert\":1}" }));
                notification.Run(Message("{\"failed\":true}"), Props(new { server.Url, Method = "GET" }));

                // Each entry is method, X-Key header and body. Calls without Headers leave the
                // middle empty. A GET sends no body, and a notification without Body sends the
                // failed message's body.
                Assert.Equal(new[] { "POST k1 {\"q\":1}", "PUT k1 {\"q\":2}", "GET k1 ", "GET  ", "POST  {\"failed\":true}", "POST  {\"alert\":1}", "GET  " }, server.Requests.ToArray());
            }

            // Without a Url the publisher names the missing field in its error, the handler fails,
            // and the other three throw.
            string noUrl = Props(new { Method = "GET" });
            Assert.Contains("Url", ((IPublisherTask)new CoreTasks.Publisher.RESTConnector()).Run(noUrl).Single().ErrorMessage);
            Assert.Equal(TaskStatus.Failure, ((IErrorHandlerTask)new CoreTasks.ErrorHandler.RESTConnector()).Run(Message(), noUrl).Status);
            Assert.ThrowsAny<Exception>(() => ((ISubscriberTask)new CoreTasks.Subscriber.RESTConnector()).Run(Message(), noUrl));
            Assert.ThrowsAny<Exception>(() => ((IOutgoingTask)new CoreTasks.Outgoing.RESTConnector()).Run(Message(), noUrl));
            Assert.ThrowsAny<Exception>(() => ((IErrorNotificationTask)new CoreTasks.ErrorNotification.RESTConnector()).Run(Message(), noUrl));
        }

        [Fact]
        public void StepAndHandlerWritersWriteTheMessageAndReportFailures()
        {
            string folder = Db.TempFolder();
            // Flat-file shape: header names, rows of cells, and no footers.
            string flat = "{\"Headers\":[\"H\"],\"Rows\":[{\"Cells\":[\"a\",\"b\"]}],\"Footers\":null}";
            // With null properties Passthrough returns the body unchanged.
            Assert.Equal("{\"p\":1}", ((IWorkflowTask)new CoreTasks.Workflow.Passthrough()).Run(Message("{\"p\":1}"), null).MessageBodyJson);
            Assert.Equal("{\"p\":1}", ((IErrorHandlerTask)new CoreTasks.Workflow.ErrorHandler.Passthrough()).Run(Message("{\"p\":1}"), null).MessageBodyJson);

            var written = new List<TaskMessage>
            {
                ((IWorkflowTask)new CoreTasks.Workflow.XmlWriter()).Run(Message(), Props(new { FileName = Path.Combine(folder, "step.xml") })),
                ((IErrorHandlerTask)new CoreTasks.ErrorHandler.JsonWriter()).Run(Message(), Props(new { FileName = Path.Combine(folder, "handler.json") })),
                ((IErrorHandlerTask)new CoreTasks.ErrorHandler.XmlWriter()).Run(Message(), Props(new { FileName = Path.Combine(folder, "handler.xml"), RootElementName = "E" })),
                ((IErrorHandlerTask)new CoreTasks.ErrorHandler.FlatFileWriter()).Run(Message(flat), Props(new { FileName = Path.Combine(folder, "handler.txt") })),
            };
            Assert.All(written, m => Assert.Equal(TaskStatus.Success, m.Status));
            ((IErrorNotificationTask)new CoreTasks.ErrorNotification.JsonWriter()).Run(Message(), Props(new { FileName = Path.Combine(folder, "notice.json") }));
            ((IErrorNotificationTask)new CoreTasks.ErrorNotification.XmlWriter()).Run(Message(), Props(new { FileName = Path.Combine(folder, "notice.xml") }));
            ((IErrorNotificationTask)new CoreTasks.ErrorNotification.FlatFileWriter()).Run(Message(flat), Props(new { FileName = Path.Combine(folder, "notice.txt"), FieldDelimiter = ";" }));

            // The XML root is "Root" unless RootElementName is given, as it is for handler.xml.
            Assert.Equal("<Root><n>1</n></Root>", File.ReadAllText(Path.Combine(folder, "step.xml")));
            Assert.Equal("{\"n\":1}", File.ReadAllText(Path.Combine(folder, "handler.json")));
            Assert.Equal("<E><n>1</n></E>", File.ReadAllText(Path.Combine(folder, "handler.xml")));
            // The default delimiter is a comma and it follows every cell, the last one included.
            // The header line gets none, and each line ends in a bare "\n".
            Assert.Equal("H\na,b,\n", File.ReadAllText(Path.Combine(folder, "handler.txt")));
            Assert.Equal("{\"n\":1}", File.ReadAllText(Path.Combine(folder, "notice.json")));
            Assert.Equal("<Root><n>1</n></Root>", File.ReadAllText(Path.Combine(folder, "notice.xml")));
            // FieldDelimiter replaces the comma between cells.
            Assert.Equal("H\na;b;\n", File.ReadAllText(Path.Combine(folder, "notice.txt")));

            // "{}" names no FileName: the step and handler fail, and the notification throws.
            Assert.Equal(TaskStatus.Failure, ((IWorkflowTask)new CoreTasks.Workflow.XmlWriter()).Run(Message(), "{}").Status);
            Assert.Equal(TaskStatus.Failure, ((IErrorHandlerTask)new CoreTasks.ErrorHandler.JsonWriter()).Run(Message(), "{}").Status);
            Assert.ThrowsAny<Exception>(() => ((IErrorNotificationTask)new CoreTasks.ErrorNotification.XmlWriter()).Run(Message(), "{}"));
        }

        [Fact]
        public void JsonTransformerAppliesATransformerRowToTheBody()
        {
            // The template copies the whole input, reads total from the order amount and adds a
            // fixed source.
            Db.Source.CreateTransformer("{\"#\":[\"#copy($)\"],\"total\":\"#valueof($.order.amount)\",\"source\":\"shop\"}", Db.ConnectionString);
            // The transformer is looked up by the id of the row just created.
            int id = Db.LastId("transformer");
            IErrorHandlerTask transformer = new CoreTasks.ErrorHandler.JsonTransformer();
            var result = transformer.Run(Message("{\"order\":{\"amount\":5}}"), Props(new { TransformerID = id }));

            Assert.Equal(TaskStatus.Success, result.Status);
            Assert.Equal("{\"order\":{\"amount\":5},\"total\":5,\"source\":\"shop\"}", result.MessageBodyJson);
            // An id with no transformer row fails instead of passing the body on.
            Assert.Equal(TaskStatus.Failure, transformer.Run(Message(), Props(new { TransformerID = -1 })).Status);
        }

        [Fact]
        public void PublishingHandlersPutTheMessageOrWorkflowInTheDatabase()
        {
            // There is one subscriber, so both published messages are read back from
            // Subscribers[0].
            var bus = Scenario.Messaging(subscribers: 1);
            var messageConfig = Props(new { Db.ConnectionString, ApplicationDomainName = bus.Domain, MessageTypeName = bus.Type, PublisherIdentity = bus.Publisher, PublisherSecret = "secret", CustomProperties = new { From = "handler" } });
            Assert.Equal(TaskStatus.Success, ((IErrorHandlerTask)new CoreTasks.ErrorHandler.MessagePublisher()).Run(Message("{\"n\":1}"), messageConfig).Status);
            ((IErrorNotificationTask)new CoreTasks.ErrorNotification.MessagePublisher()).Run(Message("{\"n\":2}"), messageConfig);
            var messages = bus.Client.GetSubscribedMessages(bus.Domain, bus.Type, bus.Subscribers[0], "secret");
            // Messages come back in the order they were published.
            Assert.Equal(new[] { 1, 2 }, messages.Select(m => (int)m.Body["n"]).ToArray());
            Assert.Equal("handler", (string)messages[0].CustomProperties["From"]);

            var flow = Scenario.Workflow(new JalnoVel.Workflow.BusinessLogic { Start = new JalnoVel.Workflow.Task { Identifier = "A", TaskID = 1 } });
            var workflowConfig = Props(new { Db.ConnectionString, ApplicationDomainName = flow.Domain, WorkflowTypeName = flow.Type, PublisherIdentity = flow.Publisher, PublisherSecret = "secret" });
            Assert.Equal(TaskStatus.Success, ((IErrorHandlerTask)new CoreTasks.ErrorHandler.WorkflowPublisher()).Run(Message("{\"w\":1}"), workflowConfig).Status);
            ((IErrorNotificationTask)new CoreTasks.ErrorNotification.WorkflowPublisher()).Run(Message("{\"w\":2}"), workflowConfig);
            // One workflow row per publish: the handler's and the notification's.
            Assert.Equal(2, Db.Count("SELECT COUNT(*) FROM workflow WHERE idWorkflowType = @p0", flow.TypeID));

            // Replacing the quoted "secret" changes only the PublisherSecret value, because the
            // key "PublisherSecret" is never matched with quotes around it.
            var refused = ((IErrorHandlerTask)new CoreTasks.ErrorHandler.MessagePublisher()).Run(Message(), messageConfig.Replace("\"secret\"", "\"wrong\""));
            Assert.Equal(TaskStatus.Failure, refused.Status);
            Assert.ThrowsAny<Exception>(() => ((IErrorNotificationTask)new CoreTasks.ErrorNotification.WorkflowPublisher()).Run(Message(), workflowConfig.Replace("\"secret\"", "\"wrong\"")));
        }
    }
}
