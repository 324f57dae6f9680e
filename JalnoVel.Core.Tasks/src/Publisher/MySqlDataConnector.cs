/*
 * Runs one SQL text command or stored procedure against MySQL and turns the result rows into one
 * JSON message. Settings are checked first, then the command is built, the connection opened, and
 * the reader drained row by row into Record objects. Errors become a single Failure message. The
 * connection is closed in finally if it was opened, including after the early return.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using MySql.Data.MySqlClient;
using System.Data;

namespace JalnoVel.Core.Tasks.Publisher
{
    /// <summary>
    /// Runs a query or stored procedure and returns all rows as one JSON object whose Records
    /// property holds the array of records; no rows give no message.
    /// </summary>
    public class MySqlDataConnector : IPublisherTask
    {
        List<TaskMessage> IPublisherTask.Run(string taskPropertiesJson)
        {
            List<TaskMessage> output = new List<TaskMessage>();
            // Declared outside try so that finally can close it.
            MySqlConnection conn = null;
            TaskMessage taskMessage = new TaskMessage();
            try
            {
                if (string.IsNullOrEmpty(taskPropertiesJson))
                {
                    throw new Exception("TaskProperties for MySqlConnector cannot be NULL");
                }
                MySqlConfiguration taskConfig = JsonConvert.DeserializeObject<MySqlConfiguration>(taskPropertiesJson);
                if (string.IsNullOrEmpty(taskConfig.ConnectionString))
                {
                    throw new Exception("ConnectionString cannotbe NULL");
                }
                // Exactly one of CommandText and StoredProcedureName must be non-empty; setting
                // both or neither throws before any connection is made.
                if (string.IsNullOrEmpty(taskConfig.CommandText) && string.IsNullOrEmpty(taskConfig.StoredProcedureName))
                {
                    throw new Exception("Either CommandText or StoredProcedureName needs to be present");
                }
                if(!string.IsNullOrEmpty(taskConfig.CommandText) && !string.IsNullOrEmpty(taskConfig.StoredProcedureName))
                {
                    throw new Exception("Only one of CommandText or StoredProcedureName can be present");
                }
                conn = new MySqlConnection(taskConfig.ConnectionString);
                MySqlCommand cmd = null;
                if (!string.IsNullOrEmpty(taskConfig.CommandText))
                {
                    cmd = new MySqlCommand(taskConfig.CommandText, conn);
                    cmd.CommandType = CommandType.Text;
                }
                else
                {
                    cmd = new MySqlCommand(taskConfig.StoredProcedureName, conn);
                    cmd.CommandType = CommandType.StoredProcedure;
                    if (taskConfig.StoredProcedureParamaters != null)
                    {
                        foreach (var param in taskConfig.StoredProcedureParamaters)
                        {
                            // Each configured name gets an "@" prefix, so Name "id" binds "@id".
                            // Values are bound as strings and marked as input-only.
                            cmd.Parameters.AddWithValue("@" + param.Name, param.Value);
                            cmd.Parameters["@" + param.Name].Direction = ParameterDirection.Input;
                        }
                    }
                }
                conn.Open();
                // All rows are read into memory before anything is returned.
                var reader = cmd.ExecuteReader();
                List<Record> result = null;
                while (reader.Read())
                {
                    Record record = new Record();
                    for (int i = 0; i < reader.FieldCount; i++)
                    {
                        var key = reader.GetName(i);
                        // A database NULL becomes a C# null, which serializes as JSON null; other
                        // values are kept as GetValue returns them.
                        var value = reader.IsDBNull(i) ? null : reader.GetValue(i);
                        if(record.Fields == null)
                        {
                            record.Fields = new Dictionary<string, object>();
                        }
                        // Dictionary.Add throws on a repeated column name, for example two columns
                        // both aliased "id", and that ends the run with a Failure message.
                        record.Fields.Add(key, value);
                    }
                    if(result == null)
                    {
                        result = new List<Record>();
                    }
                    result.Add(record);
                }

                // With no rows there is nothing to publish: the list comes back empty.
                if (result == null)
                {
                    return output;
                }
                // Each Record serializes with its Fields wrapper, so one row with id 1 gives
                // {"Records":[{"Fields":{"id":1}}]}.
                taskMessage.MessageBodyJson = JsonConvert.SerializeObject(new JObject(new JProperty("Records", JToken.FromObject(result))));
                taskMessage.Status = TaskStatus.Success;
            }
            catch (Exception ex)
            {
                taskMessage.Status = TaskStatus.Failure;
                taskMessage.ErrorMessage = ex.Message;
            }
            finally
            {
                if (conn != null && conn.State == ConnectionState.Open)
                {
                    conn.Close();
                }
            }
            // One message is returned on success or failure; only the no-rows case returns an
            // empty list.
            output.Add(taskMessage);
            return output;
        }
    }

    /// <summary>
    /// One result row, mapping column name to value.
    /// </summary>
    internal class Record
    {
        public Dictionary<string, object> Fields { get; set; }
    }
}
