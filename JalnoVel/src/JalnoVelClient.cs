/*
 * Wraps a MySQL-backed message and workflow store behind stored procedure calls plus one direct
 * query on the history table. Publishers send messages or start workflows with a JSON
 * custom-properties object that always carries their identity. Subscribers pull messages, and each
 * pulled row is run through its JSON condition expression and then confirmed by a second procedure
 * before it is returned. RunWorkflow publishes under a workflow ID made on the client, then polls
 * history until a successful event for the requested step appears. The connection string is the
 * only shared state: every call opens and closes its own connection.
 */
using System;
using System.Collections.Generic;
using System.Text;
using MySql.Data.MySqlClient;
using System.Data;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using JUST;

namespace JalnoVel
{
    public class JalnoVelClient
    {
        /// <summary>
        /// Only instance state. Each method builds a fresh MySqlConnection from it, so no
        /// connection is held between calls and no call reuses another call's connection.
        /// </summary>
        private string _connectionString;

        public JalnoVelClient(string mySqlConnectionString)
        {
            _connectionString = mySqlConnectionString;
        }

        /// <summary>
        /// Gets the list of messages this user ID is subscribed to
        /// </summary>
        /// <param name="applicationDomainName"></param>
        /// <param name="messageTypeName"></param>
        /// <param name="subscriberSecret"></param>
        /// <param name="subscriberIdentity"></param>
        /// <returns></returns>
        public IList<Message> GetSubscribedMessages(string applicationDomainName, string messageTypeName, string subscriberIdentity, string subscriberSecret)
        {

            MySqlConnection connection = null;
            IList<Message> subscribedMessages = null;
            try
            {
                connection = new MySqlConnection(_connectionString);
                // Which messages come back, and whether the subscriber's identity and secret are
                // accepted, is decided inside Orchestration_PullMessage; this method only binds
                // the four inputs.
                MySqlCommand command = new MySqlCommand("Orchestration_PullMessage", connection);
                command.CommandType = CommandType.StoredProcedure;
                command.Parameters.AddWithValue("@ApplicationDomainName", applicationDomainName);
                command.Parameters["@ApplicationDomainName"].Direction = ParameterDirection.Input;
                command.Parameters.AddWithValue("@MessageTypeName", messageTypeName);
                command.Parameters["@MessageTypeName"].Direction = ParameterDirection.Input;
                command.Parameters.AddWithValue("@SubscriberIdentity", subscriberIdentity);
                command.Parameters["@SubscriberIdentity"].Direction = ParameterDirection.Input;
                command.Parameters.AddWithValue("@SubscriberSecret", subscriberSecret);
                command.Parameters["@SubscriberSecret"].Direction = ParameterDirection.Input;
                connection.Open();
                MySqlDataReader reader = command.ExecuteReader();
                while (reader.Read())
                {
                    // The list is created on the first row only, which is why a call with no rows
                    // returns null.
                    if (subscribedMessages == null)
                    {
                        subscribedMessages = new List<Message>();
                    }
                    Message m = new Message();

                    m.ID = reader.GetString("idMessage");
                    // A database null at ordinal 3 leaves Body null. Otherwise the Body text must
                    // parse as a JSON object, since JObject.Parse throws on arrays, scalars or
                    // malformed JSON.
                    m.Body = reader.IsDBNull(3) ? null : JObject.Parse(reader.GetString("Body"));
                    // CustomProperties is parsed with no null check, so every row must hold a JSON
                    // object here for the loop to continue.
                    m.CustomProperties = JObject.Parse(reader.GetString("CustomProperties"));
                    m.Timestamp = reader.GetDateTime("Timestamp");
                    m.MessageTypeID = reader.GetInt32("idMessageType");
                    m.UniqueID = reader.GetString("UniqueID");
                    // A null at ordinal 7 gives no condition, and MessagePassesConditions then
                    // lets the message through unconditionally.
                    m.ConditionExpression = reader.IsDBNull(7) ? null : JObject.Parse(reader.GetString("ConditionExpression"));
                    //check to see if we need to confirm pull
                    if (ConfirmPull(m, subscriberIdentity))
                    {
                        // A message is added only after its confirmation procedure has run. A
                        // message that fails its condition is neither confirmed nor returned.
                        subscribedMessages.Add(m);
                    }

                }

            }
            catch (Exception e)
            {
                throw e;
            }
            finally
            {
                if (connection != null && connection.State == ConnectionState.Open)
                {
                    connection.Close();
                }
            }

            return subscribedMessages;
        }

        /// <summary>
        /// Decides whether a pulled message may be delivered. No condition means pass; otherwise
        /// the condition is resolved against the message and compared using the named operator, and
        /// any unrecognised operator yields false.
        /// </summary>
        private bool MessagePassesConditions(Message message)
        {
            bool pass = false;
            if (message.ConditionExpression == null)
            {
                pass = true;
            }
            else
            {
                // The whole message is serialized, including ID, Body, CustomProperties,
                // Timestamp, UniqueID, MessageTypeID and the condition itself, so the condition
                // can refer to any of them.
                string messageJson = JsonConvert.SerializeObject(message);

                // The stored condition acts as a JUST transformer template applied to the message
                // JSON, so its Evaluator and Evaluated fields can be filled with values taken from
                // the message before comparison.
                string conditionJson = JsonTransformer.Transform(JsonConvert.SerializeObject(message.ConditionExpression), messageJson);
                // Fields absent from the transformed JSON deserialize as null.
                ConditionExpression condition = JsonConvert.DeserializeObject<ConditionExpression>(conditionJson);
                // Operator names are matched case-insensitively through ToLower, so StringEquals
                // and stringequals behave the same. The checks are separate if blocks, but the
                // names are distinct, so at most one of them sets pass.
                if (condition.Operator.ToLower() == "stringequals")
                {
                    // Plain string == comparison: ordinal and case-sensitive, so "Abc" and "abc"
                    // fail, while two null operands count as equal.
                    if (condition.Evaluator == condition.Evaluated)
                    {
                        pass = true;
                    }
                }
                if (condition.Operator.ToLower() == "stringcontains")
                {
                    // Evaluator is searched for Evaluated: Evaluator "order-1234" with Evaluated
                    // "1234" passes, while the reverse fails. An empty Evaluated always passes.
                    if (condition.Evaluator.Contains(condition.Evaluated))
                    {
                        pass = true;
                    }
                }
                // Any operator containing "math" converts both operands before its exact name is
                // checked. A non-numeric operand therefore throws FormatException even under an
                // unrecognised math name, while a null operand converts to 0.
                if (condition.Operator.ToLower().Contains("math"))
                {
                    // Convert.ToDecimal uses the current thread culture, so whether "1.5" or "1,5"
                    // is accepted depends on where the code runs.
                    decimal evaluator = Convert.ToDecimal(condition.Evaluator);
                    decimal evaluated = Convert.ToDecimal(condition.Evaluated);
                    if (condition.Operator.ToLower() == "mathequals")
                    {
                        if (evaluator == evaluated)
                        {
                            pass = true;
                        }
                    }
                    if (condition.Operator.ToLower() == "mathgreaterthan")
                    {
                        // Evaluator is always the left-hand side: Evaluator "10" and Evaluated
                        // "9.5" give 10 > 9.5, so mathgreaterthan passes and mathlessthan fails.
                        if (evaluator > evaluated)
                        {
                            pass = true;
                        }
                    }
                    if (condition.Operator.ToLower() == "mathlessthan")
                    {
                        if (evaluator < evaluated)
                        {
                            pass = true;
                        }
                    }
                    if (condition.Operator.ToLower() == "mathgreaterthanorequalto")
                    {
                        // The or-equal forms accept equal values. "5" and "5.0" both become 5, so
                        // mathgreaterthanorequalto and mathlessthanorequalto pass, as does
                        // mathequals.
                        if (evaluator >= evaluated)
                        {
                            pass = true;
                        }
                    }
                    if (condition.Operator.ToLower() == "mathlessthanorequalto")
                    {
                        if (evaluator <= evaluated)
                        {
                            pass = true;
                        }
                    }
                }
            }
            return pass;
        }

        /// <summary>
        /// Returns false without touching the database when the message fails its condition.
        /// Returns true only after Orchestration_ConfirmPullMessage has executed without throwing.
        /// A database failure propagates out of GetSubscribedMessages, which then returns nothing,
        /// even for rows confirmed earlier in that call.
        /// </summary>
        private bool ConfirmPull(Message message, string subscriberIdentity)
        {
            MySqlConnection connection = null;
            bool confirm = false;
            try
            {
                if (MessagePassesConditions(message))
                {
                    // This separate connection is opened while the pulling reader's connection is
                    // still busy, and only for messages that passed.
                    connection = new MySqlConnection(_connectionString);
                    MySqlCommand command = new MySqlCommand("Orchestration_ConfirmPullMessage", connection);
                    command.CommandType = CommandType.StoredProcedure;
                    command.Parameters.AddWithValue("@in_UniqueID", message.UniqueID);
                    command.Parameters["@in_UniqueID"].Direction = ParameterDirection.Input;
                    command.Parameters.AddWithValue("@MessageID", message.ID);
                    command.Parameters["@MessageID"].Direction = ParameterDirection.Input;
                    // Body is serialized back to a JSON string for the procedure, or sent as null
                    // when the row had no body.
                    command.Parameters.AddWithValue("@MessageBody", message.Body != null ? JsonConvert.SerializeObject(message.Body) : null);
                    command.Parameters["@MessageBody"].Direction = ParameterDirection.Input;
                    command.Parameters.AddWithValue("@MessageTypeID", message.MessageTypeID);
                    command.Parameters["@MessageTypeID"].Direction = ParameterDirection.Input;
                    command.Parameters.AddWithValue("@SubscriberIdentity", subscriberIdentity);
                    command.Parameters["@SubscriberIdentity"].Direction = ParameterDirection.Input;
                    connection.Open();
                    command.ExecuteNonQuery();
                    confirm = true;
                }



            }
            catch (Exception e)
            {
                throw e;
            }
            finally
            {
                if (connection != null && connection.State == ConnectionState.Open)
                {
                    connection.Close();
                }
            }
            return confirm;
        }


        /// <summary>
        /// Starts a workflow. Does not wait for a response.
        /// </summary>
        /// <param name="applicationDomainName"></param>
        /// <param name="workflowTypeName"></param>
        /// <param name="publisherSecret"></param>
        /// <param name="publisherIdentity"></param>
        /// <param name="messageBody"></param>
        /// <param name="customProperties"></param>
        public void PublishWorkflow(string applicationDomainName, string workflowTypeName, string publisherIdentity, string publisherSecret, string messageBody, Dictionary<string, string> customProperties)
        {
            // The workflow ID returned by PublishWorkflowAsync is discarded, so this call gives
            // the caller no handle for reading a response later. The publish itself still
            // completes before this method returns.
            PublishWorkflowAsync(applicationDomainName, workflowTypeName, publisherIdentity, publisherSecret, messageBody, customProperties);
        }

        /// <summary>
        /// Starts a workflow and waits on the supplied step identifier to return a response. Once a response is returned, the response is returned to this method.
        /// </summary>
        /// <param name="applicationDomainName"></param>
        /// <param name="publisherIdentity"></param>
        /// <param name="publisherSecret"></param>
        /// <param name="messageBody"></param>
        /// <param name="customProperties"></param>
        /// <param name="stepIdentifier"></param>
        /// <param name="workflowTypeName"></param>
        /// <returns></returns>
        public Response RunWorkflow(string applicationDomainName, string workflowTypeName, string publisherIdentity, string publisherSecret, string messageBody, Dictionary<string, string> customProperties, string stepIdentifier)
        {
            // The workflow ID is generated on the client before publishing and becomes the key
            // that GetResponse searches history by.
            Guid workflowID = PublishWorkflowAsync(applicationDomainName, workflowTypeName, publisherIdentity, publisherSecret, messageBody, customProperties);
            Response response = null;
            // Polls until a matching history row exists. Each attempt opens a new connection and
            // runs the query again, with no pause between attempts, so the call does not return
            // until that step has recorded a success.
            while (response == null)
            {
                response = GetResponse(stepIdentifier, workflowID);
            }
            return response;
        }

        /// <summary>
        /// Gets a response to a step in a specific workflow.
        /// </summary>
        /// <param name="stepIdentifier"></param>
        /// <param name="workflowID"></param>
        /// <returns></returns>
        private Response GetResponse(string stepIdentifier, Guid workflowID)
        {
            MySqlConnection connection = null;
            Response response = null;
            try
            {
                connection = new MySqlConnection(_connectionString);
                // The workflow ID is compared as text, in Guid.ToString's 36-character lowercase
                // hyphenated form. Event's StepID and Success fields are pulled out with
                // json_extract, and Success must compare equal to '1'.
                MySqlCommand command = new MySqlCommand("SELECT `Body`,`CustomProperties`,`Timestamp` FROM `history` WHERE `idWorkflow` = @WorkflowID AND json_extract(`Event`, '$.StepID') = @StepID AND json_extract(`Event`, '$.Success') = '1'", connection);
                command.CommandType = CommandType.Text;
                command.Parameters.AddWithValue("@WorkflowID", workflowID.ToString());
                command.Parameters.AddWithValue("@StepID", stepIdentifier);
                connection.Open();
                MySqlDataReader reader = command.ExecuteReader();
                while (reader.Read())
                {
                    if (response == null)
                    {
                        response = new Response();
                    }

                    response.Body = reader.GetString("Body");
                    response.CustomProperties = reader.GetString("CustomProperties");
                    response.Timestamp = reader.GetDateTime("Timestamp");
                    // Only the first row is used; with no ORDER BY, MySQL decides which row that
                    // is when several match.
                    break;
                }

            }
            catch (Exception e)
            {
                throw e;
            }
            finally
            {
                if (connection != null && connection.State == ConnectionState.Open)
                {
                    connection.Close();
                }
            }

            return response;
        }

        /// <summary>
        /// Internal method which publishes a workflow onto pubsub
        /// </summary>
        /// <param name="applicationDomainName"></param>
        /// <param name="workflowTypeName"></param>
        /// <param name="publisherIdentity"></param>
        /// <param name="publisherSecret"></param>
        /// <param name="messageBody"></param>
        /// <param name="customProperties"></param>
        /// <returns></returns>
        private Guid PublishWorkflowAsync(string applicationDomainName, string workflowTypeName, string publisherIdentity, string publisherSecret, string messageBody, Dictionary<string, string> customProperties)
        {
            MySqlConnection connection = null;
            try
            {
                //Connection to the database
                connection = new MySqlConnection(_connectionString);

                //get the command stored procedure
                MySqlCommand command = new MySqlCommand("Orchestration_PublishWorkflow", connection);
                command.CommandType = CommandType.StoredProcedure;

                //bind in parameters
                command.Parameters.AddWithValue("@ApplicationDomainName", applicationDomainName);
                command.Parameters["@ApplicationDomainName"].Direction = ParameterDirection.Input;
                command.Parameters.AddWithValue("@WorkflowTypeName", workflowTypeName);
                command.Parameters["@WorkflowTypeName"].Direction = ParameterDirection.Input;
                command.Parameters.AddWithValue("@PublisherIdentity", publisherIdentity);
                command.Parameters["@PublisherIdentity"].Direction = ParameterDirection.Input;
                command.Parameters.AddWithValue("@PublisherSecret", publisherSecret);
                command.Parameters["@PublisherSecret"].Direction = ParameterDirection.Input;
                // A new ID is made on every call, so publishing the same input twice sends two
                // different IDs. It is bound as a Guid here, while GetResponse queries by its
                // string form.
                Guid workflowID = Guid.NewGuid();
                command.Parameters.AddWithValue("@WorkflowID", workflowID);
                command.Parameters["@WorkflowID"].Direction = ParameterDirection.Input;
                command.Parameters.AddWithValue("@MessageBody", messageBody);
                command.Parameters["@MessageBody"].Direction = ParameterDirection.Input;

                //add the collection of custom properties to a new custom properties collection, handling nulls
                customProperties = customProperties == null ? new Dictionary<string, string>() : new Dictionary<string, string>(customProperties);
                // A "PublisherIdentity" key from the caller is replaced by the publisher's identity.
                customProperties["PublisherIdentity"] = publisherIdentity;
                // Because the dictionary was copied first, the PublisherIdentity overwrite never
                // changes the caller's dictionary.
                string customPropertiesString = SerializeCustomProperties(customProperties);
                command.Parameters.AddWithValue("@CustomProperties", customPropertiesString);
                command.Parameters["@CustomProperties"].Direction = ParameterDirection.Input;

                // The initial publish carries no step ID and a Success value of 1. GetResponse
                // later looks for step events whose Success is '1'.
                command.Parameters.AddWithValue("@StepID", null);
                command.Parameters["@StepID"].Direction = ParameterDirection.Input;

                command.Parameters.AddWithValue("@Success", 1);
                command.Parameters["@Success"].Direction = ParameterDirection.Input;
                connection.Open();
                command.ExecuteNonQuery();

                return workflowID;
            }
            catch (Exception e)
            {

                throw e;
            }
            finally
            {
                if (connection != null && connection.State == ConnectionState.Open)
                {
                    connection.Close();
                }
            }
        }


        /// <summary>
        /// Restarts one workflow by its ID, given as a string rather than a Guid, passing a new
        /// body and a split identifier that defaults to "1". Unlike publishing, it takes no
        /// application domain and adds no custom properties.
        /// </summary>
        public void RestartWorkflow(string publisherIdentity, string publisherSecret, string messageBody, string workflowID, string splitID = "1")
        {
            MySqlConnection connection = null;
            try
            {
                
                //Connection to the database
                connection = new MySqlConnection(_connectionString);

                //get the command stored procedure
                MySqlCommand command = new MySqlCommand("Orcestration_RestartWorkflow", connection);
                command.CommandType = CommandType.StoredProcedure;

                //bind in parameters
                command.Parameters.AddWithValue("@PublisherIdentity", publisherIdentity);
                command.Parameters["@PublisherIdentity"].Direction = ParameterDirection.Input;
               
                command.Parameters.AddWithValue("@PublisherSecret", publisherSecret);
                command.Parameters["@PublisherSecret"].Direction = ParameterDirection.Input;
                command.Parameters.AddWithValue("@WorkflowID", workflowID);
                command.Parameters["@WorkflowID"].Direction = ParameterDirection.Input;
                command.Parameters.AddWithValue("@MessageBody", messageBody);
                command.Parameters["@MessageBody"].Direction = ParameterDirection.Input;
                command.Parameters.AddWithValue("@In_SplitID", splitID);
                command.Parameters["@In_SplitID"].Direction = ParameterDirection.Input;
                  connection.Open();
                command.ExecuteNonQuery();
            }
            catch (Exception e)
            {

                throw e;
            }
            finally
            {
                if (connection != null && connection.State == ConnectionState.Open)
                {
                    connection.Close();
                }
            }
        }


        /// <summary>
        /// Restarts whichever workflows the procedure matches on a single custom property name and
        /// value, all with the same new body. The matching happens inside
        /// Orchestration_RestartWorkflows.
        /// </summary>
        public void RestartWorkflowsByProperty(string publisherIdentity, string publisherSecret, string customPropertyName, string customPropertyValue, string messageBody)
        {
            MySqlConnection connection = null;
            try
            {

                //Connection to the database
                connection = new MySqlConnection(_connectionString);

                //get the command stored procedure
                MySqlCommand command = new MySqlCommand("Orchestration_RestartWorkflows", connection);
                command.CommandType = CommandType.StoredProcedure;

                //bind in parameters
                command.Parameters.AddWithValue("@PublisherIdentity", publisherIdentity);
                command.Parameters["@PublisherIdentity"].Direction = ParameterDirection.Input;

                command.Parameters.AddWithValue("@PublisherSecret", publisherSecret);
                command.Parameters["@PublisherSecret"].Direction = ParameterDirection.Input;
                command.Parameters.AddWithValue("@In_CustomPropertyName", customPropertyName);
                command.Parameters["@In_CustomPropertyName"].Direction = ParameterDirection.Input;
                command.Parameters.AddWithValue("@MessageBody", messageBody);
                command.Parameters["@MessageBody"].Direction = ParameterDirection.Input;
                command.Parameters.AddWithValue("@In_CustomPropertyValue", customPropertyValue);
                command.Parameters["@In_CustomPropertyValue"].Direction = ParameterDirection.Input;
                connection.Open();
                command.ExecuteNonQuery();
            }
            catch (Exception e)
            {

                throw e;
            }
            finally
            {
                if (connection != null && connection.State == ConnectionState.Open)
                {
                    connection.Close();
                }
            }
        }


        /// <summary>
        /// Builds the compact JSON stored as a message's or workflow's custom properties. For
        /// {"Region": null, "PublisherIdentity": "svc"} it returns
        /// {"Region":"","PublisherIdentity":"svc"}. Null values become empty strings, and keys stay
        /// unique because they come from a dictionary.
        /// </summary>
        private string SerializeCustomProperties(Dictionary<string, string> customProperties)
        {
            JObject o = new JObject();
            foreach (var k in customProperties)
            {
                o[k.Key] = k.Value ?? string.Empty;
            }
            // Formatting.None drops all whitespace, so the result is a single line.
            return o.ToString(Formatting.None);
        }

        /// <summary>
        /// Method to push a message onto the queue
        /// </summary>
        /// <param name="applicationDomainName"></param>
        /// <param name="messageTypeName"></param>
        /// <param name="publisherSecret"></param>
        /// <param name="publisherIdentity"></param>
        /// <param name="messageBody"></param>
        /// <param name="customProperties"></param>
        public void PublishMessage(string applicationDomainName, string messageTypeName, string publisherIdentity, string publisherSecret, string messageBody, Dictionary<string, string> customProperties)
        {

            MySqlConnection connection = null;
            try
            {
                //Connection to the database
                connection = new MySqlConnection(_connectionString);

                //get the command stored procedure
                MySqlCommand command = new MySqlCommand("Orchestration_PublishMessage", connection);
                command.CommandType = CommandType.StoredProcedure;

                //bind in parameters
                command.Parameters.AddWithValue("@ApplicationDomainName", applicationDomainName);
                command.Parameters["@ApplicationDomainName"].Direction = ParameterDirection.Input;
                command.Parameters.AddWithValue("@MessageTypeName", messageTypeName);
                command.Parameters["@MessageTypeName"].Direction = ParameterDirection.Input;
                command.Parameters.AddWithValue("@PublisherIdentity", publisherIdentity);
                command.Parameters["@PublisherIdentity"].Direction = ParameterDirection.Input;
                command.Parameters.AddWithValue("@PublisherSecret", publisherSecret);
                command.Parameters["@PublisherSecret"].Direction = ParameterDirection.Input;
                // New per call, so republishing identical content still produces a distinct
                // message ID.
                command.Parameters.AddWithValue("@MessageID", Guid.NewGuid());
                command.Parameters["@MessageID"].Direction = ParameterDirection.Input;
                command.Parameters.AddWithValue("@MessageBody", messageBody);
                command.Parameters["@MessageBody"].Direction = ParameterDirection.Input;


                //add the collection of custom properties to a new custom properties collection, handling nulls
                customProperties = customProperties == null ? new Dictionary<string, string>() : new Dictionary<string, string>(customProperties);
                // As with workflows, a caller-supplied "PublisherIdentity" key is replaced.
                customProperties["PublisherIdentity"] = publisherIdentity;
                string customPropertiesString = SerializeCustomProperties(customProperties);
                command.Parameters.AddWithValue("@CustomProperties", customPropertiesString);
                command.Parameters["@CustomProperties"].Direction = ParameterDirection.Input;

                //start connection and execute stored procedure
                connection.Open();
                // Nothing is returned; a failure in the procedure surfaces only as an exception.
                command.ExecuteNonQuery();

            }
            catch (Exception e)
            {

                throw e;
            }
            finally
            {
                if (connection != null && connection.State == ConnectionState.Open)
                {
                    connection.Close();
                }
            }
        }
    }
}
