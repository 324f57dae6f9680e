/*
 * Reads and writes the tables of a MySQL database through the MySql.Data ADO.NET provider, as the
 * IDataSource used by the management console. The class keeps no state: every method builds a new
 * MySqlConnection from the connection string it is given, runs one command or script and closes
 * it, so calls can come in any order. The Create methods for domains, listeners, message types,
 * publications, publishers, subscribers, subscriptions, tasks and workflow types call
 * Administration_ stored procedures, while the Remove and Update methods and CreateTransformer run
 * SQL text keyed by id. The readers map each row into a DbModels object, turning nullable columns
 * into 0, null or false and parsing JSON text columns with Newtonsoft. CreateDatabase and
 * ConfigureDatabase set up a schema, the latter by running a script file.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.IO;
using MySql.Data.MySqlClient;
using Newtonsoft.Json.Linq;
using JalnoVel.ManagementConsole.DbModels;

#pragma warning disable CS0618 // Type or member is obsolete

namespace JalnoVel.ManagementConsole.DataSource
{
    /// <summary>
    /// Has no fields and no constructor logic, so an instance can be shared freely; all data lives
    /// in the database and in the connection string each caller passes in.
    /// </summary>
    class MySqlDataSource : IDataSource
    {
        /// <summary>
        /// Opens and at once closes a connection, so its only effect is that the provider's
        /// exception propagates when the server is unreachable or rejects the credentials; nothing
        /// is returned or cached for later calls.
        /// </summary>
        public void Connect(string connectionString)
        {
            // Connection pooling is the provider's default, so opening and closing here does not
            // prevent later methods from reusing a pooled connection.
            DbConnection con = new MySqlConnection(connectionString);
            con.Open();
            con.Close();
        }

        /// <summary>
        /// Passes the domain name unchanged to the Administration_CreateApplicationDomain
        /// procedure; any uniqueness check or error for a repeated name comes from the procedure,
        /// not from this code.
        /// </summary>
        public void CreateApplicationDomain(string applicationDomainName, string connectionString)
        {
            DbConnection con = new MySqlConnection(connectionString);
            MySqlCommand com = new MySqlCommand("Administration_CreateApplicationDomain", (MySqlConnection)con)
            {
                CommandType = CommandType.StoredProcedure,
            };

            com.Parameters.AddWithValue("@ApplicationDomainName", applicationDomainName);
            // Input is already the default direction of a provider parameter, so this line and its
            // twins below restate the default.
            com.Parameters["@ApplicationDomainName"].Direction = ParameterDirection.Input;
            // The connection is opened only after the command and its parameters are built, and it
            // is closed right after the procedure returns.
            con.Open();
            com.ExecuteNonQuery();
            con.Close();
        }

        /// <summary>
        /// Links an existing task to an existing message type by their ids through
        /// Administration_CreateListener; both ids are always sent as given, including 0.
        /// </summary>
        public void CreateListener(int taskID, int messageTypeID, string connectionString)
        {
            DbConnection con = new MySqlConnection(connectionString);
            MySqlCommand com = new MySqlCommand("Administration_CreateListener", (MySqlConnection)con)
            {
                CommandType = CommandType.StoredProcedure,
            };

            com.Parameters.AddWithValue("@TaskID", taskID);
            com.Parameters["@TaskID"].Direction = ParameterDirection.Input;
            com.Parameters.AddWithValue("@MessageTypeID", messageTypeID);
            com.Parameters["@MessageTypeID"].Direction = ParameterDirection.Input;
            con.Open();
            com.ExecuteNonQuery();
            con.Close();
        }

        /// <summary>
        /// Names the domain by its name, not its id, so the procedure is the one that looks the
        /// domain up before inserting the message type.
        /// </summary>
        public void CreateMessageType(string applicationDomainName, string messageTypeName, string connectionString)
        {
            DbConnection con = new MySqlConnection(connectionString);
            MySqlCommand com = new MySqlCommand("Administration_CreateMessageType", (MySqlConnection)con)
            {
                CommandType = CommandType.StoredProcedure,
            };

            com.Parameters.AddWithValue("@ApplicationDomainName", applicationDomainName);
            com.Parameters["@ApplicationDomainName"].Direction = ParameterDirection.Input;
            com.Parameters.AddWithValue("@MessageTypeName", messageTypeName);
            com.Parameters["@MessageTypeName"].Direction = ParameterDirection.Input;
            con.Open();
            com.ExecuteNonQuery();
            con.Close();
        }

        /// <summary>
        /// Unlike CreateListener, the publisher and task ids here are optional: passing 0 leaves
        /// the matching parameter without a value, so 0 acts as the "none" marker for either id.
        /// </summary>
        public void CreatePublication(int taskID, int messageTypeID, int publisherID, string connectionString)
        {
            DbConnection con = new MySqlConnection(connectionString);
            MySqlCommand com = new MySqlCommand("Administration_CreatePublication", (MySqlConnection)con)
            {
                CommandType = CommandType.StoredProcedure,
            };

            // The parameter is added with an explicit Int32 type and no value, so the type is
            // known even when the value stays unset below.
            com.Parameters.Add("@PublisherID", MySqlDbType.Int32);
            com.Parameters["@PublisherID"].Direction = ParameterDirection.Input;
            com.Parameters["@PublisherID"].IsNullable = true;
            // Worked example: CreatePublication(5, 3, 0, cs) sets TaskID to 5 and MessageTypeID to
            // 3 but leaves PublisherID without a value.
            if (publisherID != 0)
            {
                com.Parameters["@PublisherID"].Value = publisherID;
            }

            com.Parameters.Add("@TaskID", MySqlDbType.Int32);
            com.Parameters["@TaskID"].Direction = ParameterDirection.Input;
            com.Parameters["@TaskID"].IsNullable = true;
            if (taskID != 0)
            {
                com.Parameters["@TaskID"].Value = taskID;
            }

            // MessageTypeID gets no 0 check, so it is always sent, even when the caller passes 0.
            com.Parameters.AddWithValue("@MessageTypeID", messageTypeID);
            com.Parameters["@MessageTypeID"].Direction = ParameterDirection.Input;
            con.Open();
            com.ExecuteNonQuery();
            con.Close();
        }

        /// <summary>
        /// Sends identity and secret to Administration_CreatePublisher exactly as received;
        /// GetPublishers later reads the Secret column back as a plain string.
        /// </summary>
        public void CreatePublisher(string identity, string secret, string connectionString)
        {
            DbConnection con = new MySqlConnection(connectionString);
            MySqlCommand com = new MySqlCommand("Administration_CreatePublisher", (MySqlConnection)con)
            {
                CommandType = CommandType.StoredProcedure,
            };

            com.Parameters.AddWithValue("@PublisherIdentity", identity);
            com.Parameters["@PublisherIdentity"].Direction = ParameterDirection.Input;
            com.Parameters.AddWithValue("@PublisherSecret", secret);
            com.Parameters["@PublisherSecret"].Direction = ParameterDirection.Input;
            con.Open();
            com.ExecuteNonQuery();
            con.Close();
        }

        /// <summary>
        /// Same shape as CreatePublisher, with Administration_CreateSubscriber and subscriber
        /// parameter names.
        /// </summary>
        public void CreateSubscriber(string identity, string secret, string connectionString)
        {
            DbConnection con = new MySqlConnection(connectionString);
            MySqlCommand com = new MySqlCommand("Administration_CreateSubscriber", (MySqlConnection)con)
            {
                CommandType = CommandType.StoredProcedure,
            };

            com.Parameters.AddWithValue("@SubscriberIdentity", identity);
            com.Parameters["@SubscriberIdentity"].Direction = ParameterDirection.Input;
            com.Parameters.AddWithValue("@SubscriberSecret", secret);
            com.Parameters["@SubscriberSecret"].Direction = ParameterDirection.Input;
            con.Open();
            com.ExecuteNonQuery();
            con.Close();
        }

        /// <summary>
        /// Follows the CreatePublication pattern for the subscriber and task ids, where 0 means
        /// none, and adds an optional condition expression that stays unset when null.
        /// </summary>
        public void CreateSubscription(int taskID, int messageTypeID, int subscriberID, string conditionExpression, string connectionString)
        {
            DbConnection con = new MySqlConnection(connectionString);
            MySqlCommand com = new MySqlCommand("Administration_CreateSubscription", (MySqlConnection)con)
            {
                CommandType = CommandType.StoredProcedure,
            };
            com.Parameters.Add("@SubscriberID", MySqlDbType.Int32);
            com.Parameters["@SubscriberID"].Direction = ParameterDirection.Input;
            com.Parameters["@SubscriberID"].IsNullable = true;
            if (subscriberID != 0)
            {
                com.Parameters["@SubscriberID"].Value = subscriberID;
            }

            com.Parameters.Add("@TaskID", MySqlDbType.Int32);
            com.Parameters["@TaskID"].Direction = ParameterDirection.Input;
            com.Parameters["@TaskID"].IsNullable = true;
            if (taskID != 0)
            {
                com.Parameters["@TaskID"].Value = taskID;
            }

            com.Parameters.AddWithValue("@MessageTypeID", messageTypeID);
            com.Parameters["@MessageTypeID"].Direction = ParameterDirection.Input;
            // The condition is sent with the JSON parameter type, so whether the text is accepted
            // as JSON is decided by the server, not checked here.
            com.Parameters.Add("@ConditionExpression", MySqlDbType.JSON);
            com.Parameters["@ConditionExpression"].Direction = ParameterDirection.Input;
            com.Parameters["@ConditionExpression"].IsNullable = true;
            // Only null skips the value; an empty string is still assigned and sent as-is.
            if (conditionExpression != null)
            {
                com.Parameters["@ConditionExpression"].Value = conditionExpression;
            }

            con.Open();
            com.ExecuteNonQuery();
            con.Close();
        }

        /// <summary>
        /// Parameter names carry the in_ prefix, unlike the other procedures, and must match the
        /// names declared by Administration_CreateTask or the call fails.
        /// </summary>
        public void CreateTask(string assemblyName, string className, string assemblyVersion, string taskProperties, string connectionString)
        {
            DbConnection con = new MySqlConnection(connectionString);
            MySqlCommand com = new MySqlCommand("Administration_CreateTask", (MySqlConnection)con)
            {
                CommandType = CommandType.StoredProcedure,
            };
            com.Parameters.AddWithValue("@in_AssemblyName", assemblyName);
            com.Parameters["@in_AssemblyName"].Direction = ParameterDirection.Input;
            com.Parameters.AddWithValue("@in_ClassName", className);
            com.Parameters["@in_ClassName"].Direction = ParameterDirection.Input;
            com.Parameters.AddWithValue("@in_AssemblyVersion", assemblyVersion);
            com.Parameters["@in_AssemblyVersion"].Direction = ParameterDirection.Input;
            // Task properties go out as a JSON-typed parameter left unset when null;
            // UpdateTaskProperties later writes the same column with an untyped parameter instead.
            com.Parameters.Add("@in_TaskProperties", MySqlDbType.JSON);
            com.Parameters["@in_TaskProperties"].Direction = ParameterDirection.Input;
            com.Parameters["@in_TaskProperties"].IsNullable = true;
            if (taskProperties != null)
            {
                com.Parameters["@in_TaskProperties"].Value = taskProperties;
            }
            con.Open();
            com.ExecuteNonQuery();
            con.Close();
        }

        /// <summary>
        /// Calls Administration_CreateWorkflowType, so the row it creates is the one GetWorkflows
        /// reads from the workflowtype table; the business logic is sent as a plain string.
        /// </summary>
        public void CreateWorkflow(string wfTypeName, string appDomainName, string businessLogic, string connectionString)
        {
            DbConnection con = new MySqlConnection(connectionString);
            MySqlCommand com = new MySqlCommand("Administration_CreateWorkflowType", (MySqlConnection)con)
            {
                CommandType = CommandType.StoredProcedure,
            };

            com.Parameters.AddWithValue("@WorkflowTypeName", wfTypeName);
            com.Parameters["@WorkflowTypeName"].Direction = ParameterDirection.Input;
            com.Parameters.AddWithValue("@ApplicationDomainName", appDomainName);
            com.Parameters["@ApplicationDomainName"].Direction = ParameterDirection.Input;
            com.Parameters.AddWithValue("@BusinessLogic", businessLogic);
            com.Parameters["@BusinessLogic"].Direction = ParameterDirection.Input;
            con.Open();
            com.ExecuteNonQuery();
            con.Close();
        }

        /// <summary>
        /// Reads the whole message table with no filter and returns every row as an ActiveMessage,
        /// or an empty list when the table is empty.
        /// </summary>
        public List<object> GetActiveMessages(string connectionString)
        {
            List<ActiveMessage> activeMessages = new List<ActiveMessage>();            

            DbConnection con = new MySqlConnection(connectionString);
            con.Open();

            // The IsDBNull checks below use column positions, so they depend on this exact column
            // order: idPublisher is 2, Body 3, CustomProperties 4 and idTask 7.
            DbCommand com = new MySqlCommand("SELECT `idMessage`,`idMessageType`,`idPublisher`,`Body`,`CustomProperties`,`Timestamp`,`UniqueID`,`idTask` FROM `message`; ", (MySqlConnection)con)
            {
                CommandType = CommandType.Text,
            };

            // Reading by column name and checking NULL by ordinal both rely on the reader staying
            // on the current row; each loop pass advances it by one row.
            MySqlDataReader reader = (MySqlDataReader)com.ExecuteReader();
            while (reader.Read())
            {
                ActiveMessage activeMessage = new ActiveMessage();
                activeMessage.idMessage = reader.GetString("idMessage");
                activeMessage.idMessageType = reader.GetInt32("idMessageType");
                // A NULL publisher becomes 0, the same value CreatePublication treats as no
                // publisher.
                activeMessage.idPublisher = !reader.IsDBNull(2) ? reader.GetInt32("idPublisher") : 0;
                // JObject.Parse accepts only a JSON object, so a Body holding an array or scalar
                // throws and aborts the whole read.
                activeMessage.Body = !reader.IsDBNull(3) ? JObject.Parse(reader.GetString("Body")) : null;
                activeMessage.CustomProperties = !reader.IsDBNull(4) ? JObject.Parse(reader.GetString("CustomProperties")) : null;
                // UniqueID, idMessage, idMessageType and Timestamp are read without a NULL check,
                // so the code expects these columns to always hold values.
                activeMessage.UniqueID = reader.GetString("UniqueID");
                activeMessage.Timestamp = reader.GetDateTime("Timestamp");
                activeMessage.idTask = !reader.IsDBNull(7) ? reader.GetInt32("idTask") : 0;
                activeMessages.Add(activeMessage);
            }
            con.Close();

            // Copies the typed references into a List<object> to fit the interface's return type;
            // callers cast each item back to ActiveMessage.
            return new List<object>(activeMessages);
        }

        /// <summary>
        /// Returns every workflow row not marked as orphan; together with GetOrphanWorkflows it
        /// splits the table so each row lands in exactly one of the two lists.
        /// </summary>
        public List<object> GetActiveWorkflows(string connectionString)
        {
            List<ActiveWorkflow> activeMessages = new List<ActiveWorkflow>();

            DbConnection con = new MySqlConnection(connectionString);
            con.Open();

            // The IS NULL branch is needed because in SQL NULL <> 1 is unknown rather than true,
            // so without it rows whose Orphan is NULL would fall out of both this list and the
            // orphan list.
            DbCommand com = new MySqlCommand("SELECT `idWorkflow`,`UniqueID`,`idWorkflowType`,`CustomProperties`,`Timestamp`,`StepID`,`Success`,`Body`,`Orphan`,`Retries`,`SplitID` FROM `workflow` WHERE `Orphan` <> 1 OR `Orphan` IS NULL;", (MySqlConnection)con)
            {
                CommandType = CommandType.Text,
            };

            MySqlDataReader reader = (MySqlDataReader)com.ExecuteReader();
            while (reader.Read())
            {
                ActiveWorkflow activeMessage = new ActiveWorkflow();
                activeMessage.idWorkflow = reader.GetString("idWorkflow");
                activeMessage.UniqueID = reader.GetString("UniqueID");
                activeMessage.idWorkflowType = reader.GetInt32("idWorkflowType");
                // Ordinals again follow the SELECT list: CustomProperties 3, StepID 5, Body 7,
                // Orphan 8, Retries 9; reordering the columns means updating these numbers.
                activeMessage.Body = !reader.IsDBNull(7) ? JObject.Parse(reader.GetString("Body")) : null;
                activeMessage.CustomProperties = !reader.IsDBNull(3) ? JObject.Parse(reader.GetString("CustomProperties")) : null;
                activeMessage.Timestamp = reader.GetDateTime("Timestamp");
                activeMessage.StepID = !reader.IsDBNull(5) ? reader.GetString("StepID") : null;
                // Success and SplitID are read without a NULL check, unlike StepID, Orphan and
                // Retries.
                activeMessage.Success = reader.GetBoolean("Success");
                // A NULL Orphan maps to false, which matches the WHERE clause that lets NULL rows
                // through as active.
                activeMessage.Orphan = !reader.IsDBNull(8) ? reader.GetBoolean("Orphan") : false;
                activeMessage.Retries = !reader.IsDBNull(9) ? reader.GetInt32("Retries") : 0;
                activeMessage.SplitID = reader.GetString("SplitID");
                activeMessages.Add(activeMessage);
            }
            con.Close();

            return new List<object>(activeMessages);
        }

        /// <summary>
        /// Same column list and row mapping as GetActiveWorkflows with the opposite filter, so a
        /// change to the mapping has to be made in both methods.
        /// </summary>
        public List<object> GetOrphanWorkflows(string connectionString)
        {
            List<ActiveWorkflow> activeMessages = new List<ActiveWorkflow>();

            DbConnection con = new MySqlConnection(connectionString);
            con.Open();

            // Only rows with Orphan equal to 1 qualify; RestartWorkflow sets Orphan back to 0,
            // moving a row from this list to the active one.
            DbCommand com = new MySqlCommand("SELECT `idWorkflow`,`UniqueID`,`idWorkflowType`,`CustomProperties`,`Timestamp`,`StepID`,`Success`,`Body`,`Orphan`,`Retries`,`SplitID` FROM `workflow` WHERE `Orphan` = 1;", (MySqlConnection)con)
            {
                CommandType = CommandType.Text,
            };

            MySqlDataReader reader = (MySqlDataReader)com.ExecuteReader();
            while (reader.Read())
            {
                ActiveWorkflow activeMessage = new ActiveWorkflow();
                activeMessage.idWorkflow = reader.GetString("idWorkflow");
                activeMessage.UniqueID = reader.GetString("UniqueID");
                activeMessage.idWorkflowType = reader.GetInt32("idWorkflowType");
                activeMessage.Body = !reader.IsDBNull(7) ? JObject.Parse(reader.GetString("Body")) : null;
                activeMessage.CustomProperties = !reader.IsDBNull(3) ? JObject.Parse(reader.GetString("CustomProperties")) : null;
                activeMessage.Timestamp = reader.GetDateTime("Timestamp");
                activeMessage.StepID = !reader.IsDBNull(5) ? reader.GetString("StepID") : null;
                activeMessage.Success = reader.GetBoolean("Success");
                // Because of the WHERE clause Orphan is never NULL here, so this check always
                // takes the read branch.
                activeMessage.Orphan = !reader.IsDBNull(8) ? reader.GetBoolean("Orphan") : false;
                activeMessage.Retries = !reader.IsDBNull(9) ? reader.GetInt32("Retries") : 0;
                activeMessage.SplitID = reader.GetString("SplitID");
                activeMessages.Add(activeMessage);
            }
            con.Close();

            return new List<object>(activeMessages);
        }

        /// <summary>
        /// Reads all application domains; every column is read without a NULL check.
        /// </summary>
        public List<object> GetApplicationDomains(string connectionString)
        {
            List<ApplicationDomain> components = new List<ApplicationDomain>();
            
            DbConnection con = new MySqlConnection(connectionString);
            con.Open();

            DbCommand com = new MySqlCommand("SELECT `idApplicationDomain`,`Name`,`Timestamp` FROM `applicationdomain`;", (MySqlConnection)con)
            {
                CommandType = CommandType.Text,
            };

            MySqlDataReader reader = (MySqlDataReader)com.ExecuteReader();
            while (reader.Read())
            {
                ApplicationDomain component = new ApplicationDomain();
                component.Name = reader.GetString("Name");
                component.idApplicationDomain = reader.GetInt32("idApplicationDomain");
                component.Timestamp = reader.GetDateTime("Timestamp");
                components.Add(component);
            }
            con.Close();

            return new List<object>(components);
        }

        /// <summary>
        /// Reads every listener row; the listener table has no name column in this query, so a
        /// display name is derived from the id.
        /// </summary>
        public List<object> GetListeners(string connectionString)
        {
            List<DbModels.Listener> components = new List<DbModels.Listener>();

            DbConnection con = new MySqlConnection(connectionString);
            con.Open();

            DbCommand com = new MySqlCommand("SELECT `idListener`,`idTask`,`idMessageType`,`Timestamp` FROM `listener`;", (MySqlConnection)con)
            {
                CommandType = CommandType.Text,
            };

            MySqlDataReader reader = (MySqlDataReader)com.ExecuteReader();
            while (reader.Read())
            {
                DbModels.Listener component = new DbModels.Listener();
                component.Timestamp = reader.GetDateTime("Timestamp");
                component.idListener = reader.GetInt32("idListener");
                component.idMessageType = reader.GetInt32("idMessageType");
                component.idTask = reader.GetInt32("idTask");
                // Worked example: a row with idListener 12 gets the Name "12".
                component.Name = component.idListener.ToString();
                components.Add(component);
            }
            con.Close();

            return new List<object>(components);
        }

        /// <summary>
        /// Reads all message types with their owning domain id; every column is expected to be
        /// non-NULL.
        /// </summary>
        public List<object> GetMessageTypes(string connectionString)
        {
            List<MessageType> components = new List<MessageType>();

            DbConnection con = new MySqlConnection(connectionString);
            con.Open();


            DbCommand com = new MySqlCommand("SELECT `idApplicationDomain`,`Name`,`Timestamp`,`idMessageType` FROM `messagetype`;", (MySqlConnection)con)
            {
                CommandType = CommandType.Text,
            };

            MySqlDataReader reader = (MySqlDataReader)com.ExecuteReader();
            while (reader.Read())
            {
                MessageType component = new MessageType();
                component.Name = reader.GetString("Name");
                component.idApplicationDomain = reader.GetInt32("idApplicationDomain");
                component.Timestamp = reader.GetDateTime("Timestamp");
                component.idMessageType = reader.GetInt32("idMessageType");
                components.Add(component);
            }
            con.Close();

            return new List<object>(components);
        }

        /// <summary>
        /// Same mapping as GetActiveMessages but from the orphan table and without UniqueID, which
        /// shifts idTask to ordinal 6.
        /// </summary>
        public List<object> GetOrphans(string connectionString)
        {
            List<OrphanedMessage> orphans = new List<OrphanedMessage>();

            DbConnection con = new MySqlConnection(connectionString);
            con.Open();
            DbCommand com = new MySqlCommand("SELECT `idMessage`,`idMessageType`,`idPublisher`,`Body`,`CustomProperties`,`Timestamp`,`idTask` FROM `orphan`;", (MySqlConnection)con)
            {
                CommandType = CommandType.Text,
            };

            MySqlDataReader reader = (MySqlDataReader)com.ExecuteReader();
            while (reader.Read())
            {
                OrphanedMessage orphan = new OrphanedMessage();
                orphan.idMessage = reader.GetString("idMessage");
                orphan.idMessageType = reader.GetInt32("idMessageType");
                orphan.idPublisher = !reader.IsDBNull(2) ? reader.GetInt32("idPublisher") : 0;
                orphan.Body = !reader.IsDBNull(3) ? JObject.Parse(reader.GetString("Body")) : null;
                orphan.CustomProperties = !reader.IsDBNull(4) ? JObject.Parse(reader.GetString("CustomProperties")) : null;
                orphan.Timestamp = reader.GetDateTime("Timestamp");
                // Ordinal 6 is idTask here, not 7 as in GetActiveMessages, because UniqueID is not
                // selected.
                orphan.idTask = !reader.IsDBNull(6) ? reader.GetInt32("idTask") : 0;
                orphans.Add(orphan);
            }
            con.Close();

            return new List<object>(orphans);
        }

        /// <summary>
        /// Reads all publications; NULL publisher and task ids come back as 0, matching the 0 that
        /// CreatePublication uses for none.
        /// </summary>
        public List<object> GetPublications(string connectionString)
        {
            List<DbModels.Publication> components = new List<DbModels.Publication>();

            DbConnection con = new MySqlConnection(connectionString);
            con.Open();
            DbCommand com = new MySqlCommand("SELECT `idPublication`,`idPublisher`,`idTask`,`idMessageType`,`Timestamp` FROM `publication`;", (MySqlConnection)con)
            {
                CommandType = CommandType.Text,
            };

            MySqlDataReader reader = (MySqlDataReader)com.ExecuteReader();
            while (reader.Read())
            {
                DbModels.Publication component = new DbModels.Publication();
                component.Timestamp = reader.GetDateTime("Timestamp");
                component.idPublication = reader.GetInt32("idPublication");
                component.idPublisher = !reader.IsDBNull(1) ? reader.GetInt32("idPublisher") : 0;
                component.idTask = !reader.IsDBNull(2) ? reader.GetInt32("idTask") : 0;
                component.idMessageType = reader.GetInt32("idMessageType");
                // The id doubles as the display name, for example idPublication 4 gives Name "4".
                component.Name = component.idPublication.ToString();
                components.Add(component);
            }
            con.Close();

            return new List<object>(components);
        }

        /// <summary>
        /// The Identity column is stored in Name, so the display name of a publisher is its
        /// identity; the secret is returned alongside it.
        /// </summary>
        public List<object> GetPublishers(string connectionString)
        {
            List<DbModels.Publisher> components = new List<DbModels.Publisher>();
            DbConnection con = new MySqlConnection(connectionString);
            con.Open();
            DbCommand com = new MySqlCommand("SELECT `idPublisher`,`Identity`,`Secret`,`Timestamp` FROM `publisher`;", (MySqlConnection)con)
            {
                CommandType = CommandType.Text,
            };

            MySqlDataReader reader = (MySqlDataReader)com.ExecuteReader();
            while (reader.Read())
            {
                DbModels.Publisher component = new DbModels.Publisher();
                component.Name = reader.GetString("Identity");
                component.Secret = reader.GetString("Secret");
                component.Timestamp = reader.GetDateTime("Timestamp");
                component.idPublisher = reader.GetInt32("idPublisher");
                components.Add(component);
            }
            con.Close();

            return new List<object>(components);
        }

        /// <summary>
        /// Mirrors GetPublishers for the subscriber table, again placing Identity in Name.
        /// </summary>
        public List<object> GetSubscribers(string connectionString)
        {
            List<DbModels.Subscriber> components = new List<DbModels.Subscriber>();

            DbConnection con = new MySqlConnection(connectionString);
            con.Open();
            DbCommand com = new MySqlCommand("SELECT `idSubscriber`,`Identity`,`Secret`,`Timestamp` FROM `subscriber`;", (MySqlConnection)con)
            {
                CommandType = CommandType.Text,
            };

            MySqlDataReader reader = (MySqlDataReader)com.ExecuteReader();
            while (reader.Read())
            {
                DbModels.Subscriber component = new DbModels.Subscriber();
                component.Name = reader.GetString("Identity");
                component.Secret = reader.GetString("Secret");
                component.Timestamp = reader.GetDateTime("Timestamp");
                component.idSubscriber = reader.GetInt32("idSubscriber");
                components.Add(component);
            }
            con.Close();

            return new List<object>(components);
        }

        /// <summary>
        /// Reads all subscriptions; NULL subscriber and task ids become 0, and the condition
        /// expression is kept as raw text instead of being parsed like message bodies.
        /// </summary>
        public List<object> GetSubscriptions(string connectionString)
        {
            List<DbModels.Subscription> components = new List<DbModels.Subscription>();

            DbConnection con = new MySqlConnection(connectionString);
            con.Open();
            DbCommand com = new MySqlCommand("SELECT `idSubscription`,`idSubscriber`,`idTask`,`idMessageType`,`ConditionExpression`,`Timestamp` FROM `subscription`;", (MySqlConnection)con)
            {
                CommandType = CommandType.Text,
            };

            MySqlDataReader reader = (MySqlDataReader)com.ExecuteReader();
            while (reader.Read())
            {
                DbModels.Subscription component = new DbModels.Subscription();
                // Ordinal 4 is ConditionExpression; a NULL condition stays null rather than
                // becoming an empty string.
                component.ConditionExpression = !reader.IsDBNull(4) ? reader.GetString("ConditionExpression") : null;
                component.Timestamp = reader.GetDateTime("Timestamp");
                component.idSubscription = reader.GetInt32("idSubscription");
                component.idSubscriber = !reader.IsDBNull(1) ? reader.GetInt32("idSubscriber") : 0;
                component.idTask = !reader.IsDBNull(2) ? reader.GetInt32("idTask") : 0;
                component.idMessageType = reader.GetInt32("idMessageType");
                component.Name = component.idSubscription.ToString();
                components.Add(component);
            }
            con.Close();

            return new List<object>(components);
        }

        /// <summary>
        /// Reads all task rows; TaskProperties at ordinal 4 is the only column allowed to be NULL
        /// and is kept as an unparsed string.
        /// </summary>
        public List<object> GetTasks(string connectionString)
        {
            List<DbModels.Task> tasks = new List<DbModels.Task>();

            DbConnection con = new MySqlConnection(connectionString);
            con.Open();
            DbCommand com = new MySqlCommand("SELECT `idTask`,`AssemblyName`,`ClassName`,`Timestamp`,`TaskProperties`,`AssemblyVersion` FROM `task`;", (MySqlConnection)con)
            {
                CommandType = CommandType.Text,
            };

            MySqlDataReader reader = (MySqlDataReader)com.ExecuteReader();
            while (reader.Read())
            {
                DbModels.Task taskInstance = new DbModels.Task();
                taskInstance.Timestamp = reader.GetDateTime("Timestamp");
                taskInstance.AssemblyName = reader.GetString("AssemblyName");
                taskInstance.ClassName = reader.GetString("ClassName");
                taskInstance.AssemblyVersion = reader.GetString("AssemblyVersion");
                taskInstance.TaskProperties = !reader.IsDBNull(4) ? reader.GetString("TaskProperties") : null;
                taskInstance.idTask = reader.GetInt32("idTask");
                // The class name serves as the display name, so two tasks with the same class name
                // show the same Name while their ids differ.
                taskInstance.Name = taskInstance.ClassName;
                tasks.Add(taskInstance);
            }
            con.Close();

            return new List<object>(tasks);
        }

        /// <summary>
        /// Reads all workflow types and parses each BusinessLogic value into a JObject; there is no
        /// NULL check, so a NULL or non-object value throws and fails the whole call.
        /// </summary>
        public List<object> GetWorkflows(string connectionString)
        {
            List<DbModels.WorkflowType> workflows = new List<DbModels.WorkflowType>();

            DbConnection con = new MySqlConnection(connectionString);
            con.Open();
            DbCommand com = new MySqlCommand("SELECT `idWorkflowType`,`Name`,`idApplicationDomain`,`Timestamp`,`BusinessLogic` FROM `workflowtype`;", (MySqlConnection)con)
            {
                CommandType = CommandType.Text,
            };

            MySqlDataReader reader = (MySqlDataReader)com.ExecuteReader();
            while (reader.Read())
            {
                DbModels.WorkflowType workflow = new DbModels.WorkflowType();
                workflow.Timestamp = reader.GetDateTime("Timestamp");
                workflow.idApplicationDomain = reader.GetInt32("idApplicationDomain");
                workflow.idWorkflowType = reader.GetInt32("idWorkflowType");
                workflow.BusinessLogic = JObject.Parse(reader.GetString("BusinessLogic"));
                workflow.Name = reader.GetString("Name");
                workflows.Add(workflow);
            }
            con.Close();

            return new List<object>(workflows);
        }

        /// <summary>
        /// Deletes the domain row with the given id; an id with no matching row affects zero rows
        /// and raises no error, since the count from ExecuteNonQuery is not used.
        /// </summary>
        public void RemoveApplicationDomain(int idApplicationDomain, string connectionString)
        {
            DbConnection con = new MySqlConnection(connectionString);
            // The id is appended as digits, so for 7 the command text ends with
            // "idApplicationDomain = 7".
            DbCommand com = new MySqlCommand("DELETE  FROM `applicationdomain` WHERE idApplicationDomain = " + idApplicationDomain.ToString(), (MySqlConnection)con);
            com.CommandType = CommandType.Text;
            con.Open();
            com.ExecuteNonQuery();
            con.Close();
        }

        /// <summary>
        /// Same delete-by-id pattern as RemoveApplicationDomain, applied to the listener table.
        /// </summary>
        public void RemoveListener(int idListener, string connectionString)
        {
            DbConnection con = new MySqlConnection(connectionString);
            DbCommand com = new MySqlCommand("DELETE  FROM `listener` WHERE idListener= " + idListener.ToString(), (MySqlConnection)con);
            com.CommandType = CommandType.Text;
            con.Open();
            com.ExecuteNonQuery();
            con.Close();
        }

        /// <summary>
        /// Deletes one message type row by id; whether rows referring to it block or follow the
        /// delete is decided by the schema, not here.
        /// </summary>
        public void RemoveMessageType(int idMessageType, string connectionString)
        {
            DbConnection con = new MySqlConnection(connectionString);
            DbCommand com = new MySqlCommand("DELETE  FROM `messagetype` WHERE idMessageType = " + idMessageType.ToString(), (MySqlConnection)con);
            com.CommandType = CommandType.Text;
            con.Open();
            com.ExecuteNonQuery();
            con.Close();
        }

        /// <summary>
        /// Deletes one publication row by its id, which GetPublications also shows as the
        /// publication's Name.
        /// </summary>
        public void RemovePublication(int idPublication, string connectionString)
        {
            DbConnection con = new MySqlConnection(connectionString);
            DbCommand com = new MySqlCommand("DELETE  FROM `publication` WHERE idPublication = " + idPublication.ToString(), (MySqlConnection)con);
            com.CommandType = CommandType.Text;
            con.Open();
            com.ExecuteNonQuery();
            con.Close();
        }

        /// <summary>
        /// Deletes one publisher row by id; publications that name this publisher are not touched
        /// by this code.
        /// </summary>
        public void RemovePublisher(int idPublisher, string connectionString)
        {
            DbConnection con = new MySqlConnection(connectionString);
            DbCommand com = new MySqlCommand("DELETE  FROM `publisher` WHERE idPublisher = " + idPublisher.ToString(), (MySqlConnection)con);
            com.CommandType = CommandType.Text;
            con.Open();
            com.ExecuteNonQuery();
            con.Close();
        }

        /// <summary>
        /// Deletes one subscriber row by id, the counterpart of RemovePublisher.
        /// </summary>
        public void RemoveSubscriber(int idSubscriber, string connectionString)
        {
            DbConnection con = new MySqlConnection(connectionString);
            DbCommand com = new MySqlCommand("DELETE  FROM `subscriber` WHERE idSubscriber = " + idSubscriber.ToString(), (MySqlConnection)con);
            com.CommandType = CommandType.Text;
            con.Open();
            com.ExecuteNonQuery();
            con.Close();
        }

        /// <summary>
        /// Deletes one subscription row by id.
        /// </summary>
        public void RemoveSubscription(int idSubscription, string connectionString)
        {
            DbConnection con = new MySqlConnection(connectionString);
            DbCommand com = new MySqlCommand("DELETE  FROM `subscription` WHERE idSubscription = " + idSubscription.ToString(), (MySqlConnection)con);
            com.CommandType = CommandType.Text;
            con.Open();
            com.ExecuteNonQuery();
            con.Close();
        }

        /// <summary>
        /// Deletes one task row by id; listeners, publications and subscriptions that reference the
        /// task are not touched by this code.
        /// </summary>
        public void RemoveTask(int idTask, string connectionString)
        {
            DbConnection con = new MySqlConnection(connectionString);
            DbCommand com = new MySqlCommand("DELETE  FROM `task` WHERE idTask = " + idTask.ToString(), (MySqlConnection)con);
            com.CommandType = CommandType.Text;
            con.Open();
            com.ExecuteNonQuery();
            con.Close();
        }

        /// <summary>
        /// Deletes a row of the workflowtype table, the definitions that GetWorkflows reads, not
        /// rows of the workflow table.
        /// </summary>
        public void RemoveWF(int idWorkflowType, string connectionString)
        {
            DbConnection con = new MySqlConnection(connectionString);
            DbCommand com = new MySqlCommand("DELETE  FROM `workflowtype` WHERE idWorkflowType = " + idWorkflowType.ToString(), (MySqlConnection)con);
            com.CommandType = CommandType.Text;
            con.Open();
            com.ExecuteNonQuery();
            con.Close();
        }

        /// <summary>
        /// Hands the unique id to the Administration_SetOrphans procedure; which rows it marks or
        /// moves is decided inside the procedure.
        /// </summary>
        public void SetMessageOrphan(string In_UniqueID, string connectionString)
        {
            DbConnection con = new MySqlConnection(connectionString);
            MySqlCommand com = new MySqlCommand("Administration_SetOrphans", (MySqlConnection)con)
            {
                CommandType = CommandType.StoredProcedure,
            };

            com.Parameters.AddWithValue("@In_UniqueID", In_UniqueID);
            com.Parameters["@In_UniqueID"].Direction = ParameterDirection.Input;
            con.Open();
            com.ExecuteNonQuery();
            con.Close();
        }

        /// <summary>
        /// One UPDATE clears the orphan flag, resets Retries to 0 and replaces Body for every row
        /// with the given UniqueID, so a restarted workflow moves from the orphan list to the
        /// active list with a fresh retry count.
        /// </summary>
        public void RestartWorkflow(string uniqueID, string messageBody, string connectionString)
        {
            DbConnection con = new MySqlConnection(connectionString);
            MySqlCommand com = new MySqlCommand("UPDATE workflow SET Orphan = 0, Retries = 0, Body = @Body WHERE UniqueID = @UniqueID;", (MySqlConnection)con)
            {
                CommandType = CommandType.Text,
            };
            // A null body is written as an empty string, not as NULL, and a null id becomes an
            // empty string, which matches only rows whose UniqueID is empty.
            com.Parameters.AddWithValue("@Body", messageBody ?? string.Empty);
            com.Parameters.AddWithValue("@UniqueID", uniqueID ?? string.Empty);
            con.Open();
            com.ExecuteNonQuery();
            con.Close();
        }

        /// <summary>
        /// Returns the history rows of one message in whatever order the server yields, since the
        /// query has no ORDER BY, unlike GetWorkflowHistory.
        /// </summary>
        public List<History> GetMessageHistory(string idMessage, string connectionString)
        {
            List<History> result = new List<History>();
            
            DbConnection con = new MySqlConnection(connectionString);
            con.Open();
            MySqlCommand com = new MySqlCommand("SELECT `idMessage`,`Body`,`CustomProperties`,`Event`,`Timestamp`,`idMessageType`,`idWorkflowType`,`idWorkflow`,`SplitID` FROM `history` WHERE `idMessage` = @idMessage;", (MySqlConnection)con)
            {
                CommandType = CommandType.Text,
            };
            // Binding the id as a parameter keeps it out of the SQL text; a null id becomes an
            // empty string and usually finds no rows.
            com.Parameters.AddWithValue("@idMessage", idMessage ?? string.Empty);

            MySqlDataReader reader = (MySqlDataReader)com.ExecuteReader();
            while (reader.Read())
            {
                History newHistory = new History();
                // Every column is checked for NULL here, unlike the other readers, because history
                // rows may belong to a message, a workflow or both.
                newHistory.idMessage = reader.IsDBNull(0) ? null : reader.GetString("idMessage");
                // JToken.Parse accepts any JSON value, including arrays and scalars, where the
                // other readers use JObject.Parse and need an object.
                newHistory.Body = reader.IsDBNull(1) ? null : JToken.Parse(reader.GetString("Body"));
                newHistory.CustomProperties = reader.IsDBNull(2) ? null : JToken.Parse(reader.GetString("CustomProperties"));
                newHistory.Event = reader.IsDBNull(3) ? null : JToken.Parse(reader.GetString("Event"));
                // A NULL timestamp becomes DateTime.MinValue rather than throwing, and NULL ids
                // become 0 or null.
                newHistory.Timestamp = reader.IsDBNull(4) ? DateTime.MinValue : reader.GetDateTime("Timestamp");
                newHistory.idMessageType = reader.IsDBNull(5) ? 0 : reader.GetInt32("idMessageType");
                newHistory.idWorkflowType = reader.IsDBNull(6) ? 0 : reader.GetInt32("idWorkflowType");
                newHistory.idWorkflow = reader.IsDBNull(7) ? null : reader.GetString("idWorkflow");
                newHistory.SplitID = reader.IsDBNull(8) ? null : reader.GetString("SplitID");
                result.Add(newHistory);
            }
            con.Close();


            return result;
        }

        /// <summary>
        /// Same mapping as GetMessageHistory, filtered by workflow id instead and sorted by
        /// Timestamp ascending, so the oldest event comes first.
        /// </summary>
        public List<History> GetWorkflowHistory(string idWorkflow, string connectionString)
        {
            List<History> result = new List<History>();
            
            DbConnection con = new MySqlConnection(connectionString);
            con.Open();
            MySqlCommand com = new MySqlCommand("SELECT `idMessage`,`Body`,`CustomProperties`,`Event`,`Timestamp`,`idMessageType`,`idWorkflowType`,`idWorkflow`,`SplitID` FROM `history` WHERE `idWorkflow` = @idWorkflow ORDER BY `Timestamp` ASC;", (MySqlConnection)con)
            {
                CommandType = CommandType.Text,
            };
            com.Parameters.AddWithValue("@idWorkflow", idWorkflow ?? string.Empty);

            MySqlDataReader reader = (MySqlDataReader)com.ExecuteReader();
            while (reader.Read())
            {
                History newHistory = new History();
                newHistory.idMessage = reader.IsDBNull(0) ? null : reader.GetString("idMessage");
                newHistory.Body = reader.IsDBNull(1) ? null : JToken.Parse(reader.GetString("Body"));
                newHistory.CustomProperties = reader.IsDBNull(2) ? null : JToken.Parse(reader.GetString("CustomProperties"));
                newHistory.Event = reader.IsDBNull(3) ? null : JToken.Parse(reader.GetString("Event"));
                newHistory.Timestamp = reader.IsDBNull(4) ? DateTime.MinValue : reader.GetDateTime("Timestamp");
                newHistory.idMessageType = reader.IsDBNull(5) ? 0 : reader.GetInt32("idMessageType");
                newHistory.idWorkflowType = reader.IsDBNull(6) ? 0 : reader.GetInt32("idWorkflowType");
                newHistory.idWorkflow = reader.IsDBNull(7) ? null : reader.GetString("idWorkflow");
                newHistory.SplitID = reader.IsDBNull(8) ? null : reader.GetString("SplitID");
                result.Add(newHistory);
            }
            con.Close();


            return result;
        }

        /// <summary>
        /// Only the business logic is replaced; the type's name and domain stay as they are, and an
        /// id with no row changes nothing.
        /// </summary>
        public void UpdateWorkflowType(int idWorkflowType, string businessLogic, string connectionString)
        {
            DbConnection con = new MySqlConnection(connectionString);
            MySqlCommand com = new MySqlCommand("UPDATE  `workflowtype` SET `BusinessLogic` = @BusinessLogic WHERE `idWorkflowType` = " + idWorkflowType.ToString(), (MySqlConnection)con);
            com.CommandType = CommandType.Text;
            // The business logic is sent as a parameter while the id is appended as digits; a null
            // value is stored as an empty string.
            com.Parameters.AddWithValue("@BusinessLogic", businessLogic ?? string.Empty);
            con.Open();
            com.ExecuteNonQuery();
            con.Close();
        }
        /// <summary>
        /// Creates the named database if it is missing, so repeated calls succeed without changing
        /// an existing database.
        /// </summary>
        public void CreateDatabase(string dbName, string connectionString)
        {
            DbConnection con = new MySqlConnection(connectionString);
            con.Open();
            // Each backtick in the name is doubled so the whole name stays one quoted identifier;
            // for example a`b becomes `a``b`, and a null name becomes an empty one.
            DbCommand com = new MySqlCommand("CREATE DATABASE IF NOT EXISTS `" + (dbName ?? string.Empty).Replace("`", "``") + "`;", (MySqlConnection)con);
            com.ExecuteNonQuery();
            con.Close();
        }

        /// <summary>
        /// Loads the whole file into memory and runs it on an already open connection as a
        /// MySqlScript, which splits the text into statements at the current delimiter and runs
        /// them in order.
        /// </summary>
        public void ConfigureDatabase(string fileName, string connectionString)
        {
            DbConnection con = new MySqlConnection(connectionString);
            con.Open();
            // DELIMITER lines inside the script change the split point for the statements after
            // them, so stored procedure bodies with semicolons can be included.
            MySqlScript script = new MySqlScript((MySqlConnection)con, File.ReadAllText(fileName));
            script.Execute();
            con.Close();
        }

        public List<string> GetMessageIDsFromHistory(string connectionString)
        {
            // Like GetWorkflowIDsFromHistory, this always returns a list, which is empty when
            // history holds no message IDs.
            List<string> result = new List<string>();

            DbConnection con = new MySqlConnection(connectionString);
            con.Open();
            // DISTINCT returns each message id once, and the IS NOT NULL filter means GetString(0)
            // below never meets a NULL; no ORDER BY is given, so the order is the server's.
            DbCommand com = new MySqlCommand("SELECT DISTINCT(idMessage) FROM history WHERE idMessage IS NOT NULL;", (MySqlConnection)con)
            {
                CommandType = CommandType.Text,
            };

            MySqlDataReader reader = (MySqlDataReader)com.ExecuteReader();
            while (reader.Read())
            {
                string idMessage = reader.GetString(0);
                result.Add(idMessage);
            }
            con.Close();

            return result;
        }
        /// <summary>
        /// Lists each distinct workflow id found in history, the way GetMessageIDsFromHistory lists
        /// message ids.
        /// </summary>
        public List<string> GetWorkflowIDsFromHistory(string connectionString)
        {
            List<string> result = new List<string>();

            DbConnection con = new MySqlConnection(connectionString);
            con.Open();
            // Excluding NULL keeps history rows that belong only to a message out of the result
            // and lets GetString(0) read every row.
            DbCommand com = new MySqlCommand("SELECT DISTINCT(idWorkflow) FROM history WHERE idWorkflow IS NOT NULL;", (MySqlConnection)con)
            {
                CommandType = CommandType.Text,
            };

            MySqlDataReader reader = (MySqlDataReader)com.ExecuteReader();
            while (reader.Read())
            {
                string idWorkflow = reader.GetString(0);
                result.Add(idWorkflow);
            }
            con.Close();

            return result;
        }


        /// <summary>
        /// Overwrites the stored properties of one task; the id is joined into the text by string
        /// concatenation and the properties go out as an untyped parameter.
        /// </summary>
        public void UpdateTaskProperties(int idTask, string taskProperties, string connectionString)
        {
            DbConnection con = new MySqlConnection(connectionString);
            MySqlCommand com = new MySqlCommand("UPDATE `task` SET `TaskProperties` = @TaskProperties WHERE `idTask` = " + idTask + ";", (MySqlConnection)con);
            com.CommandType = CommandType.Text;
            // A null value is written as an empty string rather than NULL, so GetTasks will then
            // read back an empty string instead of null.
            com.Parameters.AddWithValue("@TaskProperties", taskProperties ?? string.Empty);
            con.Open();
            com.ExecuteNonQuery();
            con.Close();
        }

        /// <summary>
        /// Uses a plain INSERT instead of a stored procedure and sets only TransformerJson, leaving
        /// idTransformer to the table.
        /// </summary>
        public void CreateTransformer(string transformerJson, string connectionString)
        {
            DbConnection con = new MySqlConnection(connectionString);
            con.Open();
            // The connection is opened before the command is built here, the reverse of the order
            // used by the stored procedure methods; both orders work because it only has to be
            // open at ExecuteNonQuery.
            MySqlCommand com = new MySqlCommand("INSERT INTO `transformer`(`TransformerJson`) VALUES(@TransformerJson);", (MySqlConnection)con);
            com.Parameters.AddWithValue("@TransformerJson", transformerJson ?? string.Empty);
            com.ExecuteNonQuery();
            con.Close();
        }

        /// <summary>
        /// Unlike the other readers of whole tables, this one returns a typed list, so callers need
        /// no casts; the JSON is kept as raw text.
        /// </summary>
        public List<DbModels.Transformer> GetTransformers(string connectionString)
        {
            List<DbModels.Transformer> result = new List<DbModels.Transformer>();

            DbConnection con = new MySqlConnection(connectionString);
            con.Open();
            DbCommand com = new MySqlCommand("SELECT `transformer`.`idTransformer`, `transformer`.`TransformerJson` FROM `transformer`;", (MySqlConnection)con)
            {
                CommandType = CommandType.Text,
            };

            MySqlDataReader reader = (MySqlDataReader)com.ExecuteReader();
            while (reader.Read())
            {
                DbModels.Transformer transformer = new DbModels.Transformer()
                {
                    ID = reader.GetInt32("idTransformer"),
                    TransformerJson = reader.GetString("TransformerJson"),
                };
                result.Add(transformer);
            }
            con.Close();

            return result;
        }

        /// <summary>
        /// Replaces the JSON of one transformer; a null value becomes an empty string and an id
        /// with no row changes nothing.
        /// </summary>
        public void UpdateTransformer(int transformerID, string transformerJson, string connectionString)
        {
            DbConnection con = new MySqlConnection(connectionString);
            con.Open();
            MySqlCommand com = new MySqlCommand("UPDATE `transformer` SET `TransformerJson` = @TransformerJson WHERE `idTransformer` = " + transformerID + ";", (MySqlConnection)con);
            com.Parameters.AddWithValue("@TransformerJson", transformerJson ?? string.Empty);
            com.ExecuteNonQuery();
            con.Close();
        }

        /// <summary>
        /// Deletes one transformer by id; a missing id affects zero rows and raises no error.
        /// </summary>
        public void RemoveTransformer(int transformerID, string connectionString)
        {
            DbConnection con = new MySqlConnection(connectionString);
            con.Open();
            MySqlCommand com = new MySqlCommand("DELETE FROM `transformer`  WHERE `idTransformer` = " + transformerID + ";", (MySqlConnection)con);
            com.ExecuteNonQuery();
            con.Close();
        }
    }
}

#pragma warning restore 618
