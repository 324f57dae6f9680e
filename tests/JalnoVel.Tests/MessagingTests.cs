using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using JalnoVel.Core;
using JalnoVel.Listener;
using JalnoVel.Subscriber;
using MySql.Data.MySqlClient;
using Newtonsoft.Json.Linq;
using Xunit;

namespace JalnoVelTests
{
    /// <summary>
    /// Messages end to end: JalnoVelClient, and the Listener and Subscriber services started as
    /// mono-service starts them, against the database that Database.sql makes.
    /// </summary>
    public class MessagingTests
    {
        [Fact]
        public void PublishedMessagesArePulledBackWithTheirCustomProperties()
        {
            var bus = Scenario.Messaging(subscribers: 1);
            var properties = new Dictionary<string, string> { { "Region", "north" } };
            bus.Client.PublishMessage(bus.Domain, bus.Type, bus.Publisher, "secret", "{\"n\":1}", properties);
            bus.Client.PublishMessage(bus.Domain, bus.Type, bus.Publisher, "secret", "{\"n\":2}", properties);

            var messages = bus.Client.GetSubscribedMessages(bus.Domain, bus.Type, bus.Subscribers[0], "secret");
            // Messages come back in publish order.
            Assert.Equal(new[] { 1, 2 }, messages.Select(m => (int)m.Body["n"]).ToArray());
            Assert.Equal("north", (string)messages[1].CustomProperties["Region"]);
            // Publishing leaves the caller's dictionary unchanged. The PublisherIdentity added to
            // the message is not written into it.
            Assert.Single(properties);
            Assert.Equal(bus.Publisher, (string)messages[1].CustomProperties["PublisherIdentity"]);
            Assert.Equal(bus.TypeID, messages[0].MessageTypeID);
            Assert.Null(bus.Client.GetSubscribedMessages(bus.Domain, bus.Type, bus.Subscribers[0], "secret"));
            // A caller-supplied PublisherIdentity is overwritten by the identity that published.
            properties["PublisherIdentity"] = "someone else";
            bus.Client.PublishMessage(bus.Domain, bus.Type, bus.Publisher, "secret", "{\"n\":3}", properties);
            var renamed = bus.Client.GetSubscribedMessages(bus.Domain, bus.Type, bus.Subscribers[0], "secret").Single();
            Assert.Equal(bus.Publisher, (string)renamed.CustomProperties["PublisherIdentity"]);
            Assert.Throws<MySqlException>(() => bus.Client.GetSubscribedMessages(bus.Domain, bus.Type, bus.Subscribers[0], "wrong"));
        }

        /// <summary>
        /// Evaluator is the left operand and Evaluated the right: amount 150 &gt; 100 passes, but
        /// 150 &gt; 150 does not. stringequals is case-sensitive, operator names are not, and an
        /// unknown operator lets nothing through.
        /// </summary>
        [Theory]
        [InlineData("stringequals", "#valueof($.Body.name)", "alpha", true)]
        [InlineData("stringequals", "#valueof($.Body.name)", "Alpha", false)]
        [InlineData("StringContains", "#valueof($.Body.name)", "lph", true)]
        [InlineData("stringcontains", "#valueof($.Body.name)", "beta", false)]
        [InlineData("mathequals", "#valueof($.Body.amount)", "150", true)]
        [InlineData("mathgreaterthan", "#valueof($.Body.amount)", "100", true)]
        [InlineData("mathgreaterthan", "#valueof($.Body.amount)", "150", false)]
        [InlineData("mathlessthan", "#valueof($.Body.amount)", "150", false)]
        [InlineData("mathgreaterthanorequalto", "#valueof($.Body.amount)", "150", true)]
        [InlineData("mathlessthanorequalto", "#valueof($.Body.amount)", "149", false)]
        [InlineData("unknown", "#valueof($.Body.name)", "alpha", false)]
        public void ConditionExpressionsLetOnlyMatchingMessagesThrough(string op, string evaluator, string evaluated, bool passes)
        {
            var condition = new JObject { ["Evaluator"] = evaluator, ["Evaluated"] = evaluated, ["Operator"] = op }.ToString();
            var bus = Scenario.Messaging(subscribers: 1, condition: condition);
            bus.Client.PublishMessage(bus.Domain, bus.Type, bus.Publisher, "secret", "{\"name\":\"alpha\",\"amount\":150}", null);

            var messages = bus.Client.GetSubscribedMessages(bus.Domain, bus.Type, bus.Subscribers[0], "secret");
            Assert.Equal(passes ? 1 : 0, messages.Count);
            // A refused message is not confirmed: it stays waiting for the subscription.
            Assert.Equal(passes ? 0 : 1, Db.Count("SELECT COUNT(*) FROM message WHERE idMessageType = @p0", bus.TypeID));
        }

        [Fact]
        public void NonNumericValuesForMathOperatorsAreRefusedWithAnError()
        {
            var condition = "{\"Evaluator\":\"#valueof($.Body.name)\",\"Evaluated\":\"1\",\"Operator\":\"mathequals\"}";
            var bus = Scenario.Messaging(subscribers: 1, condition: condition);
            bus.Client.PublishMessage(bus.Domain, bus.Type, bus.Publisher, "secret", "{\"name\":\"alpha\"}", null);
            // The exception is a FormatException, not a MySqlException, so the condition is
            // checked in the client as messages are pulled.
            Assert.Throws<System.FormatException>(() => bus.Client.GetSubscribedMessages(bus.Domain, bus.Type, bus.Subscribers[0], "secret"));
        }

        /// <summary>
        /// Runs the Listener service with the task as its listener until it has published, through
        /// an outage of the named table first if one is given; returns what a subscriber takes.
        /// </summary>
        private static IList<JalnoVel.Message> Listen(Scenario bus, int task, string outage = null)
        {
            Db.Source.CreateListener(task, bus.TypeID, Db.ConnectionString);
            // Task 0 here would be a publisher; this publication lets the listener task publish
            // the type.
            Db.Source.CreatePublication(task, bus.TypeID, 0, Db.ConnectionString);
            var service = new ListenerService();
            Db.Start(service, Db.ConnectionString, bus.Domain);
            try
            {
                if (outage != null)
                {
                    // The outage starts after the service is running, so the service must survive
                    // an error mid-run.
                    Db.Outage(outage);
                }
                Assert.True(Db.WaitFor(1, "SELECT COUNT(*) FROM message WHERE idMessageType = @p0", bus.TypeID) >= 1);
            }
            finally
            {
                // Stopping in finally keeps a failed wait from leaving the service running into
                // later tests.
                Db.Stop(service);
            }
            return bus.Client.GetSubscribedMessages(bus.Domain, bus.Type, bus.Subscribers[0], "secret");
        }

        [Fact]
        public void ListenerServicePublishesWhatItsPublisherTaskReads()
        {
            var bus = Scenario.Messaging(subscribers: 1);
            string file = Path.Combine(Db.TempFolder(), "in.json");
            File.WriteAllText(file, "{\"order\":42}");
            var message = Listen(bus, Db.Task("Publisher.JsonReader", new JObject { ["FileName"] = file }.ToString())).Single();
            Assert.Equal(42, (int)message.Body["order"]);
            // The listener adds the task's full class name as TaskClassName.
            Assert.Equal("JalnoVel.Core.Tasks.Publisher.JsonReader", (string)message.CustomProperties["TaskClassName"]);
            Assert.False(File.Exists(file));
        }

        [Fact]
        public void AMySqlListenersRowsAreTakenByASubscriber()
        {
            var bus = Scenario.Messaging(subscribers: 1);
            var query = new JObject { ["ConnectionString"] = Db.ConnectionString, ["CommandText"] = "SELECT 3 AS n" };
            var message = Listen(bus, Db.Task("Publisher.MySqlDataConnector", query.ToString())).First();
            Assert.Equal(3, (int)message.Body["Records"][0]["Fields"]["n"]);
        }

        [Fact]
        public void AListenerOutlivesADatabaseErrorAndPublishesCustomPropertiesIntact()
        {
            var bus = Scenario.Messaging(subscribers: 1);
            Db.Source.CreateTask("JalnoVel.Tests", typeof(SourcePublisher).FullName, "1.0.0.0", null, Db.ConnectionString);
            var message = Listen(bus, Db.LastId("task"), outage: "listener").First();
            // The backslashes of a custom property survive publishing unchanged.
            Assert.Equal(@"C:\in\orders.json", (string)message.CustomProperties["Source"]);
        }

        [Fact]
        public void SubscriberServiceRunsTaskSubscriptionsAndOrphansFailures()
        {
            var bus = Scenario.Messaging(subscribers: 0);
            string file = Path.Combine(Db.TempFolder(), "out.json");
            int writer = Db.Task("Subscriber.JsonWriter", new JObject { ["FileName"] = file }.ToString());
            // "{}" has no FileName, so this XmlWriter task fails. The message is orphaned under
            // its task, with the error in CustomProperties["Error"].
            int failing = Db.Task("Subscriber.XmlWriter", "{}");
            Db.Source.CreateSubscription(writer, bus.TypeID, 0, null, Db.ConnectionString);
            Db.Source.CreateSubscription(failing, bus.TypeID, 0, null, Db.ConnectionString);
            bus.Client.PublishMessage(bus.Domain, bus.Type, bus.Publisher, "secret", "{\"n\":7}", null);

            var service = new SubscriberService();
            Db.Start(service, Db.ConnectionString, bus.Domain);
            try
            {
                Assert.Equal(1, Db.WaitFor(1, "SELECT COUNT(*) FROM orphan WHERE idTask = @p0", failing));
                Assert.True(Db.Until(() => File.Exists(file)));
            }
            finally
            {
                Db.Stop(service);
            }
            Assert.Equal("{\"n\":7}", File.ReadAllText(file));
            var error = JObject.Parse((string)Db.Scalar("SELECT CustomProperties FROM orphan WHERE idTask = @p0", failing));
            Assert.Contains("FileName", (string)error["Error"]);
            // Both subscriptions pull the message, so no row is left. The failed one is still
            // recorded as Pulled.
            Assert.Equal(0, Db.Count("SELECT COUNT(*) FROM message WHERE idMessageType = @p0", bus.TypeID));
            Assert.Equal(2, Db.Count("SELECT COUNT(*) FROM history WHERE idMessageType = @p0 AND JSON_VALUE(Event, '$.Event') = 'Pulled'", bus.TypeID));
        }

        [Fact]
        public void ASubscriberOutlivesADatabaseErrorAndARowItCannotCheck()
        {
            var bus = Scenario.Messaging(subscribers: 0);
            string all = Path.Combine(Db.TempFolder(), "all.json"), over = Path.Combine(Db.TempFolder(), "over.json");
            Db.Source.CreateSubscription(Db.Task("Subscriber.JsonWriter", new JObject { ["FileName"] = all }.ToString()), bus.TypeID, 0, null, Db.ConnectionString);
            var condition = "{\"Evaluator\":\"#valueof($.Body.amount)\",\"Evaluated\":\"1\",\"Operator\":\"mathgreaterthan\"}";
            Db.Source.CreateSubscription(Db.Task("Subscriber.JsonWriter", new JObject { ["FileName"] = over }.ToString()), bus.TypeID, 0, condition, Db.ConnectionString);
            // "many" cannot be checked against the math condition. The subscription with no
            // condition still gets the message.
            bus.Client.PublishMessage(bus.Domain, bus.Type, bus.Publisher, "secret", "{\"amount\":\"many\"}", null);

            var service = new SubscriberService();
            Db.Start(service, Db.ConnectionString, bus.Domain);
            try
            {
                Db.Outage("message");
                Assert.True(Db.Until(() => File.Exists(all)));
                // 5 is over 1, so this message passes the condition.
                bus.Client.PublishMessage(bus.Domain, bus.Type, bus.Publisher, "secret", "{\"amount\":5}", null);
                Assert.True(Db.Until(() => File.Exists(over)));
            }
            finally
            {
                Db.Stop(service);
            }
            Assert.Equal("{\"amount\":5}", File.ReadAllText(over));
            // The message that the condition cannot check stays queued for its subscription.
            Assert.Equal(1, Db.Count("SELECT COUNT(*) FROM message WHERE idMessageType = @p0", bus.TypeID));
        }

        [Fact]
        public void StoppingTheSubscriberLetsARunningTaskFinish()
        {
            var bus = Scenario.Messaging(subscribers: 0);
            int slow = Db.Task("Subscriber.MySqlDataWriter", new JObject { ["ConnectionString"] = Db.ConnectionString, ["CommandText"] = "DO SLEEP(2)" }.ToString());
            Db.Source.CreateSubscription(slow, bus.TypeID, 0, null, Db.ConnectionString);
            bus.Client.PublishMessage(bus.Domain, bus.Type, bus.Publisher, "secret", "{\"n\":1}", null);

            var service = new SubscriberService();
            Db.Start(service, Db.ConnectionString, bus.Domain);
            // The stop must come while SLEEP(2) is running in MySQL, or nothing is interrupted.
            Assert.True(Db.Until(() => Db.Count("SELECT COUNT(*) FROM information_schema.PROCESSLIST WHERE INFO = 'DO SLEEP(2)'") == 1));
            Db.Stop(service);
            // An interrupted task would be recorded as failed once its call returned.
            Thread.Sleep(3000);
            Assert.Equal(0, Db.Count("SELECT COUNT(*) FROM orphan WHERE idTask = @p0", slow));
        }
    }

    /// <summary>The user's publisher task for the listener test: a message with the path it came from.</summary>
    public class SourcePublisher : IPublisherTask
    {
        public List<TaskMessage> Run(string taskPropertiesJson) => new List<TaskMessage>
        {
            new TaskMessage { Status = TaskStatus.Success, MessageBodyJson = "{\"n\":1}", MessageCustomProperties = new Dictionary<string, string> { { "Source", @"C:\in\orders.json" } } },
        };
    }
}
