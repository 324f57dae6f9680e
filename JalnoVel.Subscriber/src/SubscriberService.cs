/*
 * Runs as a Windows service that polls a MySQL database once a second for messages queued for one
 * application domain, then runs a task class loaded by reflection for each accepted message. The
 * connection string and domain come from the start arguments and are shared by every database
 * call. GetPulledTasks reads rows from a stored procedure and builds MessageType objects. For each
 * row, ConfirmPull first evaluates the optional condition through MessagePassesConditions and only
 * then marks the message as pulled. DoWork then creates the named task and hands it the body,
 * custom properties and environment; if anything fails, the error is recorded through FailMessage.
 * Each database call opens and closes its own connection.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.ServiceProcess;
using System.Text;
using System.Threading;
using MySql.Data.MySqlClient;
using JalnoVel.Core;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json;
using JUST;


namespace JalnoVel.Subscriber
{
    public partial class SubscriberService : ServiceBase
    {
        /// <summary>
        /// Created in OnStart and joined in OnStop; it runs DoWork for the life of the service.
        /// </summary>
        Thread workerThread;
        /// <summary>
        /// Marked volatile so the worker thread sees the value OnStop writes from another thread
        /// rather than a cached copy.
        /// </summary>
        volatile bool stopping;
        /// <summary>
        /// Set from the first start argument; used for every stored procedure call and also passed
        /// to each task.
        /// </summary>
        public string _connectionString;
        /// <summary>
        /// Set from the second start argument; it selects which queued messages are pulled and is
        /// passed to each task.
        /// </summary>
        public string _applicationDomain;
        
        public SubscriberService()
        {
            InitializeComponent();
        }

        protected override void OnStart(string[] args)
        {
            // Expects at least two start parameters; with fewer, the indexing throws
            // IndexOutOfRangeException and OnStart does not complete.
            _connectionString = args[0];
            _applicationDomain = args[1];            

            stopping = false;
            workerThread = new Thread(new ThreadStart(this.DoWork));
            // A background thread does not keep the process alive on its own.
            workerThread.IsBackground = true;
            workerThread.Start();
        }

        protected override void OnStop()
        {
            // The worker finishes the messages it has already pulled, then ends.
            stopping = true;
            // Join has no timeout, so stopping waits for as long as the current batch of tasks
            // takes.
            workerThread.Join();
        }

        /// <summary>
        /// Polls once a second until the service stops; each message is already confirmed as pulled
        /// before its task runs, so a failure here is reported through FailMessage rather than left
        /// queued.
        /// </summary>
        public void DoWork()
        {
            // The flag is checked only between polls, so a batch already fetched is run to the
            // end.
            while(!stopping)
            {
                // The sleep comes before the fetch, so the first poll happens one second after
                // start.
                Thread.Sleep(1000);

                // A database error is logged and the next poll tries again.
                List<MessageType> pulledTasks = null;
                try
                {
                    // Returns null when the procedure gives no rows, and an empty list when rows
                    // came back but none were confirmed.
                    pulledTasks = GetPulledTasks();
                }
                catch (Exception e)
                {
                    EventLog.WriteEntry("JalnoVel.SubscriberService", e.Message, EventLogEntryType.Error);
                }

                if (pulledTasks != null)
                {
                    foreach (MessageType messageType in pulledTasks)
                    {
                        try
                        {
                            // SUBSCRIBER (TASK) LOGIC (in seperate dll)
                            String messageTypeAssemblyName = messageType.AssemblyName;
                            String messageTypeClassName = messageType.ClassName;
                            String messageTypeAssemblyVersion = messageType.AssemblyVersion;

                            // Loads by a display name of the form "<AssemblyName>,
                            // Version=<AssemblyVersion>"; a load failure falls into the catch
                            // below and fails the message.
                            Assembly messageTypeAssembly = Assembly.Load(new AssemblyName(messageTypeAssemblyName + ", Version=" + messageTypeAssemblyVersion));

                            // If the class is not found, GetType returns null and CreateInstance
                            // throws. If the type does not implement ISubscriberTask, the cast
                            // throws. Either way the message is failed.
                            ISubscriberTask subscriberTask = (ISubscriberTask)Activator.CreateInstance(messageTypeAssembly.GetType(messageTypeClassName));

                            // A null TaskProperties object serializes to the JSON text "null", not
                            // to an empty string.
                            string taskPropertiesJson = JsonConvert.SerializeObject(messageType.TaskProperties);

                            TaskMessage taskMessage = new TaskMessage();
                            taskMessage.MessageBodyJson= JsonConvert.SerializeObject(messageType.Body);
                            // May be null when the message has no custom properties.
                            taskMessage.MessageCustomProperties = DeSerializeCustomProperties(messageType.CustomProperties);
                            // Gives the task the same connection string and domain this service
                            // was started with.
                            taskMessage.Environment = new Core.Environment()
                            {
                                ApplicationDomain = _applicationDomain,
                                ConnectionString = _connectionString
                            };

                            subscriberTask.Run(taskMessage, taskPropertiesJson);
                            
                        }
                        catch (Exception e)
                        {
                            // The message was already confirmed as pulled, so the error must be
                            // written back through FailMessage or it is lost.
                            if(messageType.CustomProperties == null)
                            {
                                messageType.CustomProperties = new JObject();
                            }
                            // Overwrites any existing Error entry with this exception's message.
                            messageType.CustomProperties["Error"] = e.Message;
                            // FailMessage logs its own errors, so the loop goes on.
                            FailMessage(messageType);

                            EventLog.WriteEntry("JalnoVel.SubscriberService", e.Message, EventLogEntryType.Error);
                        }
                    }
                }                
            }
        }

        /// <summary>
        /// Returns null rather than an empty dictionary when the input is null or has no
        /// properties. Values use JToken.ToString, so {"a":"x","b":2} gives a→x and b→2, and nested
        /// objects become indented JSON text.
        /// </summary>
        private Dictionary<string, string> DeSerializeCustomProperties(JObject customProperties)
        {
            Dictionary<string, string> customPropertiesDictionary = null;
            // HasValues is false for an empty object {}, so that case also returns null.
            if ( customProperties != null && customProperties.HasValues)
            {
                foreach (JProperty property in customProperties.Children())
                {
                    if ( customPropertiesDictionary == null)
                    {
                        customPropertiesDictionary = new Dictionary<string, string>();
                    }
                    customPropertiesDictionary.Add(property.Name, property.Value.ToString());
                }
            }
            
            return customPropertiesDictionary;
        }

        /// <summary>
        /// Records a failed message with its task, body and custom properties (including the Error
        /// entry) via a stored procedure; an error in doing so is logged.
        /// </summary>
        private void FailMessage(MessageType message)
        {
            MySqlConnection conn = null;
            try
            {
                // A fresh connection per call; the finally block closes it whether or not the
                // procedure succeeded.
                conn = new MySqlConnection(_connectionString);
                MySqlCommand cmd = new MySqlCommand("Orchestration_FailMessage", conn);
                cmd.CommandType = CommandType.StoredProcedure;
                cmd.Parameters.AddWithValue("@TaskID", message.idTask);
                cmd.Parameters["@TaskID"].Direction = ParameterDirection.Input;
                cmd.Parameters.AddWithValue("@MessageID", message.idMessage);
                cmd.Parameters["@MessageID"].Direction = ParameterDirection.Input;
                // Body and custom properties are sent as serialized JSON text, or null when
                // absent.
                cmd.Parameters.AddWithValue("@MessageBody", message.Body != null ? JsonConvert.SerializeObject(message.Body) : null);
                cmd.Parameters["@MessageBody"].Direction = ParameterDirection.Input;
                cmd.Parameters.AddWithValue("@MessageTypeID", message.idMessageType);
                cmd.Parameters["@MessageTypeID"].Direction = ParameterDirection.Input;
                cmd.Parameters.AddWithValue("@CustomProperties", message.CustomProperties != null ? JsonConvert.SerializeObject(message.CustomProperties) : null);
                cmd.Parameters["@CustomProperties"].Direction = ParameterDirection.Input;

                conn.Open();
                cmd.ExecuteNonQuery();
                // Returning inside try still runs the finally block, which closes the connection.
                return;
            }
            catch (Exception e)
            {
                EventLog.WriteEntry("JalnoVel.SubscriberService", e.Message, EventLogEntryType.Error);
            }
            finally
            {
                // The connection is only open if Open succeeded, so a failure before that leaves
                // nothing to close.
                if (conn != null && conn.State == ConnectionState.Open)
                {
                    conn.Close();
                }
            }
        }



        private List<MessageType> GetPulledTasks()
        {
            MySqlConnection conn = null;
            // Stays null until the first row is read, which is what lets DoWork tell "no rows"
            // from "no confirmed rows".
            List<MessageType> list = null;
            try
            {                
                conn = new MySqlConnection(_connectionString);
                MySqlCommand cmd = new MySqlCommand("Orchestration_PullTasks", conn);
                cmd.CommandType = CommandType.StoredProcedure;

                cmd.Parameters.AddWithValue("@ApplicationDomainName", _applicationDomain);
                cmd.Parameters["@ApplicationDomainName"].Direction = ParameterDirection.Input;

                conn.Open();
                MySqlDataReader reader = cmd.ExecuteReader();

                while (reader.Read())
                {
                    if (list == null)
                    {
                        list = new List<MessageType>();
                    }
                    // A row that cannot be read, checked or confirmed is logged and left queued; the
                    // rows confirmed before it are still returned.
                    try
                    {
                        MessageType msgType = new MessageType();
                        // The null checks use column ordinals 2, 3, 4, 9 and 10, while the values
                        // are read by name. The procedure must therefore return idPublisher, Body,
                        // CustomProperties, TaskProperties and ConditionExpression at those
                        // positions.
                        msgType.idPublisher = reader.IsDBNull(2) ? 0 : reader.GetInt32("idPublisher");
                        // GetInt32 and GetString throw on a NULL column, so a row with any of
                        // these fields missing is logged and skipped.
                        msgType.idMessageType = reader.GetInt32("idMessageType");
                        msgType.idTask = reader.GetInt32("idTask");
                        msgType.MessageTypeName = reader.GetString("MessageTypeName");
                        msgType.AssemblyName = reader.GetString("AssemblyName");
                        msgType.ClassName = reader.GetString("ClassName");
                        msgType.AssemblyVersion = reader.GetString("AssemblyVersion");
                        msgType.UniqueID = reader.GetString("UniqueID");
                        msgType.idMessage = reader.GetString("idMessage");
                        // JObject.Parse throws if the text is not a JSON object, for example an
                        // array, so that row is logged and skipped too.
                        msgType.TaskProperties = reader.IsDBNull(9) ? null: JObject.Parse( reader.GetString("TaskProperties") );
                        msgType.Body = reader.IsDBNull(3) ? null: JObject.Parse(reader.GetString("Body"));
                        msgType.CustomProperties = reader.IsDBNull(4) ? null : JObject.Parse(reader.GetString("CustomProperties"));
                        msgType.ConditionExpression = reader.IsDBNull(10) ? null : JObject.Parse(reader.GetString("ConditionExpression"));                    
                        // Only confirmed rows are returned, so DoWork never runs a task for a
                        // message that was not marked pulled.
                        if (ConfirmPull(msgType))
                        {
                            list.Add(msgType);
                        }
                    }
                    catch (Exception e)
                    {
                        EventLog.WriteEntry("JalnoVel.SubscriberService", e.Message, EventLogEntryType.Error);
                    }
                }                
            }
            catch (Exception e)
            {
                // A connection or query failure reaches DoWork's catch, which logs it and polls
                // again.
                throw e;
            }
            finally
            {
                if (conn != null && conn.State == ConnectionState.Open)
                {
                    conn.Close();
                }
            }
            return list;
        }

        /// <summary>
        /// Returns true when there is no condition. Otherwise the condition object is used as a
        /// JUST transformer over the whole serialized message, so its Evaluator and Evaluated can
        /// draw values from the message. The result is read back as a ConditionExpression and
        /// tested.
        /// </summary>
        private bool MessagePassesConditions(MessageType message)
        {
            bool messagePassedCondition = false;

            if (message.ConditionExpression == null)
            {
                messagePassedCondition = true;
            }
            else
            {
                // The serialized message includes the condition itself along with the ids, body
                // and properties.
                string jsonMsg = JsonConvert.SerializeObject(message);
                string conditionExpressionJson = JsonTransformer.Transform(JsonConvert.SerializeObject(message.ConditionExpression), jsonMsg);

                ConditionExpression conditionExpression = JsonConvert.DeserializeObject<ConditionExpression>(conditionExpressionJson);
                // Operator names are matched case-insensitively, but string values are compared
                // exactly. For example, StringEquals with "abc" and "abc" passes, while "abc" and
                // "ABC" fails. A null Operator throws here, and the row is then logged and left
                // unconfirmed.
                if (conditionExpression.Operator.ToLower() == "stringequals" && conditionExpression.Evaluator == conditionExpression.Evaluated)
                {
                    messagePassedCondition = true;
                }
                // Evaluated must appear inside Evaluator as an ordinal substring; a null Evaluated
                // makes Contains throw.
                if (conditionExpression.Operator.ToLower() == "stringcontains" && conditionExpression.Evaluator.Contains(conditionExpression.Evaluated))
                {
                    messagePassedCondition = true;
                }
                // An operator that contains "math" but matches none of the names below leaves the
                // result false.
                if (conditionExpression.Operator.ToLower().Contains("math") )
                {
                    // Convert.ToDecimal parses with the current culture, turns a null string into
                    // 0, and throws on text that is not a number.
                    decimal evalLHS = Convert.ToDecimal(conditionExpression.Evaluator);
                    decimal evalRHS = Convert.ToDecimal(conditionExpression.Evaluated);

                    if ( conditionExpression.Operator.ToLower() == "mathequals" && (evalLHS == evalRHS) )
                    {                        
                        messagePassedCondition = true;
                    }
                    // For example, Evaluator "10" and Evaluated "9.5" with mathgreaterthan give 10
                    // > 9.5, so the message passes.
                    if (conditionExpression.Operator.ToLower() == "mathgreaterthan" && (evalLHS > evalRHS))
                    {
                        messagePassedCondition = true;
                    }
                    if (conditionExpression.Operator.ToLower() == "mathlessthan" && (evalLHS < evalRHS))
                    {
                        messagePassedCondition = true;
                    }
                    if (conditionExpression.Operator.ToLower() == "mathgreaterthanorequalto" && (evalLHS >= evalRHS))
                    {
                        messagePassedCondition = true;
                    }
                    if (conditionExpression.Operator.ToLower() == "mathlessthanorequalto" && (evalLHS <= evalRHS))
                    {
                        messagePassedCondition = true;
                    }

                }

            }
           

            // Each test is a separate if, so any matching operator sets true, and an unknown
            // operator leaves false.
            return messagePassedCondition;
            
        }

        /// <summary>
        /// Returns false without touching the database when the condition fails. Returns true only
        /// after the confirm procedure has run.
        /// </summary>
        private bool ConfirmPull(MessageType message)
        {
            MySqlConnection conn = null;
            bool confirmed = false;
            try
            {
                
                if (MessagePassesConditions(message))
                {
                    conn = new MySqlConnection(_connectionString);
                    MySqlCommand cmd = new MySqlCommand("Orchestration_ConfirmPullMessage", conn);
                    cmd.CommandType = CommandType.StoredProcedure;

                    cmd.Parameters.AddWithValue("@in_UniqueID", message.UniqueID);
                    cmd.Parameters["@in_UniqueID"].Direction = ParameterDirection.Input;
                    cmd.Parameters.AddWithValue("@MessageID", message.idMessage);
                    cmd.Parameters["@MessageID"].Direction = ParameterDirection.Input;
                    cmd.Parameters.AddWithValue("@MessageBody", message.Body!=null?JsonConvert.SerializeObject(message.Body):null);
                    cmd.Parameters["@MessageBody"].Direction = ParameterDirection.Input;
                    cmd.Parameters.AddWithValue("@MessageTypeID", message.idMessageType);
                    cmd.Parameters["@MessageTypeID"].Direction = ParameterDirection.Input;
                    // The subscriber identity is built from the task id; for example, idTask 7
                    // gives "TaskID=7".
                    cmd.Parameters.AddWithValue("@SubscriberIdentity", "TaskID=" + message.idTask.ToString());
                    cmd.Parameters["@SubscriberIdentity"].Direction = ParameterDirection.Input;

                    conn.Open();
                    cmd.ExecuteNonQuery();

                    confirmed = true;
                }                

            }
            catch (Exception e)
            {
                // Exceptions, including those from MessagePassesConditions, go to GetPulledTasks'
                // per-row catch, so that row alone is skipped.
                throw e;
            }
            finally
            {
                // The connection is opened only when the condition passed, so otherwise conn stays
                // null and nothing is closed.
                if (conn != null && conn.State == ConnectionState.Open)
                {
                    conn.Close();
                }
            }
            return confirmed;
        }
    }
}
