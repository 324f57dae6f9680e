using System.Collections.Generic;
using System.IO;
using System.Linq;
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
            Assert.Equal(new[] { 1, 2 }, messages.Select(m => (int)m.Body["n"]).ToArray());
            Assert.Equal("north", (string)messages[1].CustomProperties["Region"]);
            Assert.Single(properties);
            Assert.Equal(bus.Publisher, (string)messages[1].CustomProperties["PublisherIdentity"]);
            Assert.Equal(bus.TypeID, messages[0].MessageTypeID);
            Assert.Null(bus.Client.GetSubscribedMessages(bus.Domain, bus.Type, bus.Subscribers[0], "secret"));
            Assert.Throws<MySqlException>(() => bus.Client.GetSubscribedMessages(bus.Domain, bus.Type, bus.Subscribers[0], "wrong"));
        }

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
            Assert.Throws<System.FormatException>(() => bus.Client.GetSubscribedMessages(bus.Domain, bus.Type, bus.Subscribers[0], "secret"));
        }

        /// <summary>Runs the Listener service with the task as its listener until it has published; returns what a subscriber takes.</summary>
        private static IList<JalnoVel.Message> Listen(Scenario bus, int task)
        {
            Db.Source.CreateListener(task, bus.TypeID, Db.ConnectionString);
            Db.Source.CreatePublication(task, bus.TypeID, 0, Db.ConnectionString);
            var service = new ListenerService();
            Db.Start(service, Db.ConnectionString, bus.Domain);
            try
            {
                Assert.True(Db.WaitFor(1, "SELECT COUNT(*) FROM message WHERE idMessageType = @p0", bus.TypeID) >= 1);
            }
            finally
            {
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
        public void SubscriberServiceRunsTaskSubscriptionsAndOrphansFailures()
        {
            var bus = Scenario.Messaging(subscribers: 0);
            string file = Path.Combine(Db.TempFolder(), "out.json");
            int writer = Db.Task("Subscriber.JsonWriter", new JObject { ["FileName"] = file }.ToString());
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
            Assert.Equal(0, Db.Count("SELECT COUNT(*) FROM message WHERE idMessageType = @p0", bus.TypeID));
            Assert.Equal(2, Db.Count("SELECT COUNT(*) FROM history WHERE idMessageType = @p0 AND JSON_VALUE(Event, '$.Event') = 'Pulled'", bus.TypeID));
        }
    }
}
