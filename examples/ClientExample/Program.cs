using System;
using System.Collections.Generic;
using System.Data;
using JalnoVel;
using MySql.Data.MySqlClient;

namespace ClientExample
{
    /// <summary>
    /// Publishes two orders and pulls them back as a subscriber whose subscription only lets
    /// orders over 100 through. Takes the connection string of a database made with Database.sql.
    /// </summary>
    static class Program
    {
        static void Main(string[] args)
        {
            // The first argument is required; with none, args[0] throws IndexOutOfRangeException.
            string connectionString = args[0];
            // The tick count gives each run its own domain, publisher and subscriber names, so the
            // example can run again against the same database.
            string domain = "Example" + DateTime.Now.Ticks;

            // The configuration the management console would make.
            Call(connectionString, "Administration_CreateApplicationDomain", "ApplicationDomainName", domain);
            Call(connectionString, "Administration_CreateMessageType", "ApplicationDomainName", domain, "MessageTypeName", "Order");
            Call(connectionString, "Administration_CreatePublisher", "PublisherIdentity", domain + "-shop", "PublisherSecret", "shop-secret");
            Call(connectionString, "Administration_CreateSubscriber", "SubscriberIdentity", domain + "-billing", "SubscriberSecret", "billing-secret");
            // MAX(id) takes the row just made. This holds only while no other client adds rows
            // between the two calls.
            object messageTypeID = Call(connectionString, "SELECT MAX(idMessageType) FROM messagetype");
            Call(connectionString, "Administration_CreatePublication", "PublisherID", Call(connectionString, "SELECT MAX(idPublisher) FROM publisher"),
                "TaskID", null, "MessageTypeID", messageTypeID);
            // Only bodies whose amount is over 100 pass. The order with amount 250 is printed, and
            // the one with 40 stays queued.
            Call(connectionString, "Administration_CreateSubscription", "SubscriberID", Call(connectionString, "SELECT MAX(idSubscriber) FROM subscriber"),
                "TaskID", null, "MessageTypeID", messageTypeID,
                "ConditionExpression", "{\"Evaluator\":\"#valueof($.Body.amount)\",\"Evaluated\":\"100\",\"Operator\":\"mathgreaterthan\"}");

            JalnoVelClient client = new JalnoVelClient(connectionString);
            client.PublishMessage(domain, "Order", domain + "-shop", "shop-secret", "{\"id\":1,\"amount\":250}", new Dictionary<string, string> { { "Channel", "web" } });
            client.PublishMessage(domain, "Order", domain + "-shop", "shop-secret", "{\"id\":2,\"amount\":40}", new Dictionary<string, string> { { "Channel", "store" } });

            foreach (Message message in client.GetSubscribedMessages(domain, "Order", domain + "-billing", "billing-secret"))
            {
                Console.WriteLine("Message " + message.ID + ": body " + message.Body.ToString(Newtonsoft.Json.Formatting.None)
                    + ", custom properties " + message.CustomProperties.ToString(Newtonsoft.Json.Formatting.None));
            }
        }

        /// <summary>Runs a stored procedure (name/value pairs) or, with no values, a scalar query.</summary>
        static object Call(string connectionString, string command, params object[] parameters)
        {
            using (MySqlConnection connection = new MySqlConnection(connectionString))
            {
                MySqlCommand cmd = new MySqlCommand(command, connection);
                // A call with no values is plain SQL text. Any values make it a stored procedure
                // call.
                cmd.CommandType = parameters.Length == 0 ? CommandType.Text : CommandType.StoredProcedure;
                // Values come as name/value pairs. An odd count throws at parameters[i + 1].
                for (int i = 0; i < parameters.Length; i += 2)
                {
                    cmd.Parameters.AddWithValue("@" + parameters[i], parameters[i + 1]);
                }
                connection.Open();
                // Gives the first column of the first row the command returns, or null when there
                // is none.
                return cmd.ExecuteScalar();
            }
        }
    }
}
