/*
 * Workflow step that runs a MySQL query, either inline SQL or a stored procedure, and merges all
 * result rows into the message body under the task's identifier. Each row becomes a Record whose
 * Fields map column names to values, with database NULL as null. The settings come from
 * taskPropertiesJson and must name exactly one of CommandText or StoredProcedureName. Any error
 * becomes Failure with the exception message on the returned message, and the connection is closed
 * in finally whether or not the query ran.
 */
using JalnoVel.Core;
using MySql.Data.MySqlClient;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;

namespace JalnoVel.Core.Tasks.Workflow
{
    public class MySqlDataConnector : IWorkflowTask
    {
        public TaskMessage Run(TaskMessage input, string taskPropertiesJson)
        {
            // Status, ErrorMessage and, on success, MessageBodyJson are set on this message before
            // it is returned.
            TaskMessage output = input;
            MySqlConnection connection = null;
            try
            {
                if (string.IsNullOrEmpty(taskPropertiesJson))
                {
                    throw new Exception("TaskProperties for MySqlConnector cannot be NULL");
                }
                MySqlConfiguration taskProperties = JsonConvert.DeserializeObject<MySqlConfiguration>(taskPropertiesJson);
                if (string.IsNullOrEmpty(taskProperties.ConnectionString))
                {
                    throw new Exception("ConnectionString cannotbe NULL");
                }
                if (string.IsNullOrEmpty(taskProperties.CommandText) && string.IsNullOrEmpty(taskProperties.StoredProcedureName))
                {
                    throw new Exception("Either CommandText or StoredProcedureName needs to be present");
                }
                if (!string.IsNullOrEmpty(taskProperties.CommandText) && !string.IsNullOrEmpty(taskProperties.StoredProcedureName))
                {
                    throw new Exception("Only one of CommandText or StoredProcedureName can be present");
                }

                connection = new MySqlConnection(taskProperties.ConnectionString);
                MySqlCommand cmd = null;
                if (!string.IsNullOrEmpty(taskProperties.CommandText))
                {
                    cmd = new MySqlCommand(taskProperties.CommandText, connection);
                    cmd.CommandType = CommandType.Text;
                }
                else
                {
                    cmd = new MySqlCommand(taskProperties.StoredProcedureName, connection);
                    cmd.CommandType = CommandType.StoredProcedure;
                    if (taskProperties.StoredProcedureParamaters != null)
                    {
                        foreach (StoredProcedureParameter spParam in taskProperties.StoredProcedureParamaters)
                        {
                            // Name "id" becomes parameter "@id"; the indexer finds it again by
                            // that key to mark it as input.
                            cmd.Parameters.AddWithValue("@" + spParam.Name, spParam.Value);
                            cmd.Parameters["@" + spParam.Name].Direction = ParameterDirection.Input;
                        }
                    }
                }
                connection.Open();
                MySqlDataReader dataReader = cmd.ExecuteReader();
                // Stays null when the query returns no rows, which the merge below turns into JSON
                // null rather than an empty array.
                List<Record> records = null;
                while (dataReader.Read())
                {
                    Record record = new Record();
                    for (int i = 0; i < dataReader.FieldCount; i++)
                    {
                        string fieldName = dataReader.GetName(i);
                        object fieldValue = dataReader.IsDBNull(i) ? null : dataReader.GetValue(i);
                        if (record.Fields == null)
                        {
                            record.Fields = new Dictionary<string, object>();
                        }
                        // Dictionary.Add throws on a repeated key, so a result with two columns of
                        // the same name fails the whole task.
                        record.Fields.Add(fieldName, fieldValue);

                    }
                    if (records == null)
                    {
                        records = new List<Record>();
                    }
                    records.Add(record);

                }
                // The body must be a JSON object.
                JToken jToken = JToken.Parse(output.MessageBodyJson);
                
                ((JContainer)jToken).Add(new JProperty(input.TaskIdentifier, records == null ? JValue.CreateNull() : JToken.FromObject(records)));

                // Example: body {"a":1}, identifier "q" and one row with column id 5 give
                // {"a":1,"q":[{"Fields":{"id":5}}]}. The body is replaced only after every row is
                // read, so an earlier failure leaves it as it came in. A body that already has a
                // property named by the identifier makes the Add above throw.
                output.MessageBodyJson = JsonConvert.SerializeObject(jToken);
                
                output.Status = TaskStatus.Success;
            }
            catch (Exception ex)
            {
                output.Status = TaskStatus.Failure;
                output.ErrorMessage = ex.Message;
            }
            finally
            {
                if (connection != null)
                {
                    if (connection.State == ConnectionState.Open)
                    {
                        connection.Close();
                    }
                }
            }
            return output;
        }
    }
    /// <summary>
    /// One result row, serialized as an object with a single Fields property holding the column
    /// map.
    /// </summary>
    internal class Record
    {
        public Dictionary<string, object> Fields { get; set; }

    }

}
