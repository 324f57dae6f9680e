/*
 * Runs a query or stored procedure described by the task properties against MySQL and appends the
 * returned rows to the message body under the task identifier. The configuration is checked first
 * so that exactly one of CommandText or StoredProcedureName is set. The command is then built, the
 * connection opened, and each row read into a Record that maps column name to value. The rows are
 * merged into the parsed body, which is serialized back, and the same message object is returned
 * with its Status set; any exception, including a failed merge, becomes Failure with the exception
 * text.
 */
using MySql.Data.MySqlClient;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;

namespace JalnoVel.Core.Tasks.ErrorHandler
{
    public class MySqlDataConnector : IErrorHandlerTask
    {
        public TaskMessage Run(TaskMessage input, string taskPropertiesJson)
        {
            TaskMessage ret = input;
            MySqlConnection sqlConn = null;

            try
            {
                if (string.IsNullOrEmpty(taskPropertiesJson))
                {
                    throw new Exception("TaskProperties for MySqlConnector cannot be NULL");
                }

                MySqlConfiguration config = JsonConvert.DeserializeObject<MySqlConfiguration>(taskPropertiesJson);

                if (string.IsNullOrEmpty(config.ConnectionString))
                {
                    throw new Exception("ConnectionString cannotbe NULL");
                }

                if (string.IsNullOrEmpty(config.CommandText) && string.IsNullOrEmpty(config.StoredProcedureName))
                {
                    throw new Exception("Either CommandText or StoredProcedureName needs to be present");
                }

                if (!string.IsNullOrEmpty(config.CommandText) && !string.IsNullOrEmpty(config.StoredProcedureName))
                {
                    throw new Exception("Only one of CommandText or StoredProcedureName can be present");
                }

                sqlConn = new MySqlConnection(config.ConnectionString);

                MySqlCommand command = null;

                if (!string.IsNullOrEmpty(config.CommandText))
                {
                    command = new MySqlCommand(config.CommandText, sqlConn);
                    command.CommandType = CommandType.Text;
                }
                else
                {
                    command = new MySqlCommand(config.StoredProcedureName, sqlConn);
                    command.CommandType = CommandType.StoredProcedure;
                    // Each parameter is bound under its name with an @ prefix, so configured names
                    // must omit it; for example, Name "id" binds @id.
                    if (config.StoredProcedureParamaters != null)
                    {
                        foreach (var param in config.StoredProcedureParamaters)
                        {
                            command.Parameters.AddWithValue("@" + param.Name, param.Value);
                            command.Parameters["@" + param.Name].Direction = ParameterDirection.Input;
                        }
                    }
                }

                sqlConn.Open();

                var sqlData = command.ExecuteReader();
                List<Record> records = null;
                while (sqlData.Read())
                {
                    var record = new Record();
                    for (int i = 0; i < sqlData.FieldCount; i++)
                    {
                        string fieldName = sqlData.GetName(i);
                        // DBNull becomes a plain null, so it serializes as JSON null.
                        object value = sqlData.IsDBNull(i) ? null : sqlData.GetValue(i);
                        if (record.Fields == null)
                        {
                            record.Fields = new Dictionary<string, object>();
                        }
                        // Dictionary.Add throws when two result columns share a name, as in SELECT
                        // a, a, and this turns the whole task into a Failure.
                        record.Fields.Add(fieldName, value);
                    }
                    // The list is created lazily, so a query that returns no rows leaves records
                    // null, and the body then gets a JSON null rather than an empty array.
                    if (records == null)
                    {
                        records = new List<Record>();
                    }
                    records.Add(record);
                }

                JToken jObject = JToken.Parse(ret.MessageBodyJson);

                // The results go after the last child of the parsed body, so the body must be a
                // JSON object; a property with the same name as the task identifier makes the add
                // throw.
                ((JContainer)jObject).Add(new JProperty(input.TaskIdentifier, records == null ? JValue.CreateNull() : JToken.FromObject(records)));

                // Each Record serializes with its Fields wrapper, so a body {"x":1}, task
                // identifier q and one row with id=5 yield {"x":1,"q":[{"Fields":{"id":5}}]}.
                ret.MessageBodyJson = JsonConvert.SerializeObject(jObject);

                ret.Status = TaskStatus.Success;

            }
            catch (Exception ex)
            {
                ret.Status = TaskStatus.Failure;
                ret.ErrorMessage = ex.Message;
            }
            finally
            {
                if (sqlConn != null && sqlConn.State == ConnectionState.Open)
                {
                    sqlConn.Close();
                }
            }

            return ret;
        }
    }
    /// <summary>
    /// One result row keyed by column name, serialized as an object with a single Fields property.
    /// </summary>
    class Record
    {
        public Dictionary<string, object> Fields { get; set; }
    }
}
