/*
 * Splitter step that runs a MySQL query, either inline SQL or a stored procedure, and turns each
 * result row into its own message: a fresh copy of the input body with that row added under the
 * task's identifier. The copies go, in row order, into the MessageBodyJson list of a new
 * SplitTaskMessage that also carries the input's TaskIdentifier. Errors set Failure and the
 * exception message on that response instead of being thrown, and the connection is closed in
 * finally.
 */
using JalnoVel.Core;
using MySql.Data.MySqlClient;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;

namespace JalnoVel.Core.Tasks.Workflow
{
    public class MySqlDataRowReader : IWorkflowSplitterTask
    {
       public SplitTaskMessage Run(TaskMessage input, string taskPropertiesJson)
        {
            // The list starts empty, so a query with no rows yields Success with zero messages.
            SplitTaskMessage response = new SplitTaskMessage() { MessageBodyJson = new List<string>(), TaskIdentifier = input.TaskIdentifier };
            MySqlConnection connection = null;
           
            try
            {
                if (string.IsNullOrEmpty(taskPropertiesJson))
                {
                    throw new Exception("TaskProperties for MySqlConnector cannot be NULL");
                }
                MySqlConfiguration taskProperties = JsonConvert.DeserializeObject<MySqlConfiguration>(taskPropertiesJson);
               if(string.IsNullOrEmpty(taskProperties.ConnectionString))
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
                    if(taskProperties.StoredProcedureParamaters != null)
                    {
                        foreach(StoredProcedureParameter spParam in taskProperties.StoredProcedureParamaters)
                        {
                            // Configured names get an "@" prefix: "id" becomes "@id", which is
                            // read back by the same key to set the input direction.
                            cmd.Parameters.AddWithValue("@" + spParam.Name, spParam.Value);
                            cmd.Parameters["@" + spParam.Name].Direction = ParameterDirection.Input;
                        }
                    }
                }
                connection.Open();
                MySqlDataReader dataReader = cmd.ExecuteReader();
                while (dataReader.Read())
                {
                    Record record = new Record();
                    for (int i = 0; i < dataReader.FieldCount; i++)
                    {
                        string fieldName = dataReader.GetName(i);
                        object fieldValue = dataReader.IsDBNull(i) ? null : dataReader.GetValue(i);
                        if(record.Fields == null)
                        {
                            record.Fields = new Dictionary<string, object>();
                        }
                        // A repeated column name makes Add throw, and the task fails.
                        record.Fields.Add(fieldName, fieldValue);
                       
                    }
                    if(response.MessageBodyJson == null)
                    {
                        response.MessageBodyJson = new List<string>();
                    }
                    // The input body is parsed again for every row, so each output is an
                    // independent copy: with body {"a":1}, identifier "r" and rows id 1 and id 2,
                    // the list holds {"a":1,"r":{"Fields":{"id":1}}} and
                    // {"a":1,"r":{"Fields":{"id":2}}}.
                    JToken jToken = JToken.Parse(input.MessageBodyJson);

                    // The row is added after the last child, so the body must be a JSON object.
                    ((JContainer)jToken).Add(new JProperty(input.TaskIdentifier, JToken.FromObject(record)));

                    response.MessageBodyJson.Add(JsonConvert.SerializeObject(jToken));

                }
                // If a later row fails, messages already added stay in the list while Status is
                // Failure.
                response.Status = TaskStatus.Success;
            }
            catch(Exception ex)
            {
                response.Status = TaskStatus.Failure;
                response.ErrorMessage = ex.Message;
            }
            finally
            {
                // A failed Open leaves the state not Open, so nothing is closed then.
                if(connection != null && connection.State == ConnectionState.Open)
                {
                    connection.Close();
                }
            }
            return response;
        }
    }
}
