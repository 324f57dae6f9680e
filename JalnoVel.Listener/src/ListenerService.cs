/*
 * Runs as a Windows service that polls a MySQL database once a second for the listeners active in
 * one application domain. For each listener it loads a task class by assembly name and version,
 * runs it, and publishes each successful result through a stored procedure. OnStart takes the
 * connection string and domain from the start arguments and starts a background worker thread.
 * OnStop sets a volatile flag and waits for that thread to finish. Failures are written to the
 * event log and polling continues.
 */
using JalnoVel.Core;
using MySql.Data.MySqlClient;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Reflection;
using System.ServiceProcess;
using System.Threading;

namespace JalnoVel.Listener
{
    partial class ListenerService : ServiceBase
    {
        #region Properties

        private Thread workerThread;
        /// <summary>
        /// Volatile, so the worker thread sees the write OnStop makes on the service thread without
        /// caching the old value.
        /// </summary>
        volatile bool stopping;
        /// <summary>
        /// Set once in OnStart before the worker starts, then only read by the worker and the
        /// database helpers.
        /// </summary>
        string _connectionString;
        string _applicationDomain;
        #endregion
        public ListenerService()
        {
            InitializeComponent();          
        }

        protected override void OnStart(string[] args)
        {
            try
            {
                // With fewer than two start arguments, the index throws; the catch logs the
                // message and stops the service before any thread exists.
                _connectionString = args[0];
                _applicationDomain = args[1];
                stopping = false;
                workerThread = new Thread(DoWork);
                // As a background thread it does not keep the process alive if the service host
                // exits without OnStop.
                workerThread.IsBackground = true;
                workerThread.Start();
            }
            catch 
            (Exception ex)
            {
                EventLog.WriteEntry("JalnoVel.ListenerService", ex.Message, EventLogEntryType.Error);
                this.Stop();
            }
        }

        protected override void OnStop()
        {
            // The worker publishes what this poll has read, then ends.
            stopping = true;
            // Stays null when OnStart failed before creating the thread. Join can block for up to
            // the one-second sleep plus however long the current poll's tasks and publishes take.
            if (workerThread != null)
                workerThread.Join();
        }

        private void DoWork()
        {           
            // Runs until OnStop; the one-second sleep comes before each poll, so the first poll
            // happens a second after start.
            while (!stopping)
            {
                Thread.Sleep(1000);
                // A database error is logged and the next poll tries again.
                List<MessageType> activeListeners = null;
                try
                {
                    activeListeners = GetActiveListeners();
                }
                catch (Exception ex)
                {
                    EventLog.WriteEntry("JalnoVel.ListenerService", ex.Message, EventLogEntryType.Error);
                }
                // Null both after a logged database error and when the query returned no rows,
                // since GetActiveListeners creates its list only on the first row.
                if (activeListeners != null)
                {
                    foreach(MessageType messageType in activeListeners)
                    {
                        try {
                            var assemblyName = messageType.AssemblyName;
                            var className = messageType.ClassName;
                            var assemblyVersion = messageType.AssemblyVersion;
                            var assembly = Assembly.Load(new AssemblyName(assemblyName + ", Version=" + assemblyVersion));
                            // GetType returns null for an unknown class name; CreateInstance then
                            // throws, and the catch below logs it and moves on to the next
                            // listener.
                            var type = assembly.GetType(className);                            
                            // A new task instance is created for every listener on every poll. The
                            // cast throws if the class does not implement IPublisherTask.
                            IPublisherTask publisherTask = (IPublisherTask)Activator.CreateInstance(type);
                            // The stored JSON object is turned back into a string for the task; a
                            // database null stays null.
                            string taskPropertiesString = messageType.TaskProperties == null ? null : JsonConvert.SerializeObject(messageType.TaskProperties);
                            
                            // Each result is handled as it is produced. An exception while
                            // enumerating ends this listener's results for this poll, but the
                            // other listeners still run.
                            foreach (TaskMessage result in publisherTask.Run(taskPropertiesString))
                            {
                                if (result.Status == TaskStatus.Success)
                                {
                                    // The assembly name, version and class are passed on so
                                    // PublishTask can record which task produced the message.
                                    PublishTask(_applicationDomain, messageType.MessageTypeName, messageType.idTask, result.MessageBodyJson, result.MessageCustomProperties,
                                        messageType.AssemblyName, messageType.AssemblyVersion, messageType.ClassName);
                                }
                                else
                                {
                                    EventLog.WriteEntry("JalnoVel.ListenerService", result.ErrorMessage, EventLogEntryType.Error);
                                }
                            }
                        }
                        catch(Exception ex)
                        {
                            EventLog.WriteEntry("JalnoVel.ListenerService", ex.Message, EventLogEntryType.Error);
                        }
                    }
                }
            }            
        }

        /// <summary>
        /// Runs Orchestration_PullActiveListener for the configured domain and maps each row to a
        /// MessageType. Returns null rather than an empty list when there are no rows. Any
        /// exception reaches DoWork, which logs it; the connection is closed in every case.
        /// </summary>
        private List<MessageType> GetActiveListeners()
        {
            MySqlConnection connection = null;
            List<MessageType> messageTypeList = null;
            try
            {
                #region Connection
                connection = new MySqlConnection(_connectionString);
                MySqlCommand command = new MySqlCommand("Orchestration_PullActiveListener", connection);
                command.CommandType = CommandType.StoredProcedure;
                command.Parameters.AddWithValue("@ApplicationDomainName", _applicationDomain);
                command.Parameters["@ApplicationDomainName"].Direction = ParameterDirection.Input;
                connection.Open();
                #endregion               

                MySqlDataReader rdr = command.ExecuteReader();
                while (rdr.Read())
                {
                    if (messageTypeList == null)
                        messageTypeList = new List<MessageType>();
                    MessageType messageType = new MessageType();
                    messageType.idListener = rdr.GetInt32("idListener");
                    messageType.idMessageType = rdr.GetInt32("idMessageType");
                    messageType.idTask = rdr.GetInt32("idTask");
                    messageType.MessageTypeName = rdr.GetString("MessageTypeName");
                    messageType.AssemblyName = rdr.GetString("AssemblyName");
                    messageType.ClassName = rdr.GetString("ClassName");
                    messageType.AssemblyVersion = rdr.GetString("AssemblyVersion");
                    // JObject.Parse throws on text that is not a JSON object, which abandons the
                    // whole list for this poll.
                    messageType.TaskProperties = rdr.IsDBNull(5) ? null : Newtonsoft.Json.Linq.JObject.Parse(rdr.GetString("TaskProperties"));
                    messageTypeList.Add(messageType);
                }
                return messageTypeList;
            }
            catch (Exception ex)
            {
                throw ex;
            }
            finally
            {
                if (connection != null && connection.State == ConnectionState.Open)
                    connection.Close();
            }
        }
        /// <summary>
        /// Inserts one message through Orchestration_PublishTask, using its own connection for each
        /// call.
        /// </summary>
        private void PublishTask(string applicationDomainName, string messageTypeName, int taskID,
           string messageBody, Dictionary<string, string> customProperties, string assemblyName, string assemblyversion, string className)
        {
            MySqlConnection connection = null;
            try
            {
                connection = new MySqlConnection(_connectionString);
                MySqlCommand command = new MySqlCommand("Orchestration_PublishTask", connection);
                command.CommandType = CommandType.StoredProcedure;

                command.Parameters.AddWithValue("@ApplicationDomainName", applicationDomainName);
                command.Parameters["@ApplicationDomainName"].Direction = ParameterDirection.Input;

                command.Parameters.AddWithValue("@MessageTypeName", messageTypeName);
                command.Parameters["@MessageTypeName"].Direction = ParameterDirection.Input;

                command.Parameters.AddWithValue("@TaskID", taskID);
                command.Parameters["@TaskID"].Direction = ParameterDirection.Input;

                // A fresh GUID per call, so each published result gets a distinct message id.
                command.Parameters.AddWithValue("@MessageID", Guid.NewGuid());
                command.Parameters["@MessageID"].Direction = ParameterDirection.Input;

                command.Parameters.AddWithValue("@MessageBody", messageBody);
                command.Parameters["@MessageBody"].Direction = ParameterDirection.Input;

                // A task may return no custom properties; an empty dictionary still receives the
                // three task keys below.
                if (customProperties==null)
                    customProperties = new Dictionary<string, string>();

                // Adds to the task's own dictionary. If it already has one of these keys, Add
                // throws, and DoWork logs that listener's failure.
                customProperties.Add("TaskAssemblyName",assemblyName);
                customProperties.Add("TaskClassName", className);
                customProperties.Add("TaskAssemblyVersion", assemblyversion);
                string customPropertiesString = SerializeCustomProperties(customProperties);
                command.Parameters.AddWithValue("@CustomProperties", customPropertiesString);
                command.Parameters["@CustomProperties"].Direction = ParameterDirection.Input;

                connection.Open();
                command.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                throw ex;
            }
            finally
            {
                if (connection != null && connection.State == ConnectionState.Open)
                    connection.Close();
            }
        }
        /// <summary>
        /// Builds JSON by hand, each key and value as an escaped JSON string: {"a":"1","b":"2"}. A
        /// null value becomes "".
        /// </summary>
        private string SerializeCustomProperties(Dictionary<string, string> customProperties)
        {
            string result = "{";
            foreach (KeyValuePair<string, string> onePro in customProperties)
            {
                // JsonConvert.ToString quotes and escapes, so a key of a"b becomes "a\"b". Every
                // pair ends in a comma, and the line below removes the last one; from PublishTask
                // there are always at least three pairs.
                result += JsonConvert.ToString(onePro.Key) + ":" + JsonConvert.ToString(onePro.Value ?? "") + ",";
            }
            //Remove last ","
            result = result.Substring(0, result.Length - 1);
            result += "}";
            return result;
        }
    }
}
