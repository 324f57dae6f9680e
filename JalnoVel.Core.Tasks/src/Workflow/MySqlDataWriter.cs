/*
 * Workflow step that executes one MySQL command, either inline SQL or a stored procedure with
 * input parameters, and ignores its result. The message body is not touched; only Status and, on
 * error, ErrorMessage are set on the returned message. The settings come from taskPropertiesJson,
 * which must name exactly one of CommandText or StoredProcedureName. The finally block closes the
 * connection on every path where it opened.
 */
using JalnoVel.Core;
using MySql.Data.MySqlClient;
using Newtonsoft.Json;
using System;
using System.Data;
using System.Threading.Tasks;

namespace JalnoVel.Core.Tasks.Workflow
{
    public class MySqlDataWriter:IWorkflowTask
    {
        public TaskMessage Run(TaskMessage input, string taskPropertiesJson)
        {
            TaskMessage output = input;
            MySqlConnection connection = null;
            try {
                if (string.IsNullOrEmpty(taskPropertiesJson))
                {
                    throw new Exception("TaskProperties for MySqlDataWriter cannot be NULL");
                }
                MySqlConfiguration taskProperties = JsonConvert.DeserializeObject<MySqlConfiguration>(taskPropertiesJson);
                if (string.IsNullOrEmpty(taskProperties.ConnectionString))
                {
                    throw new Exception("ConnectionString cannotbe NULL");
                }
                // Empty strings count as absent in both checks, so one must be non-empty and the
                // other empty or null.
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
                            // "@" is prepended here: Name "id" binds as "@id", and the indexer
                            // reads it back by that key to set Direction to Input.
                            cmd.Parameters.AddWithValue("@" + spParam.Name, spParam.Value);
                            cmd.Parameters["@" + spParam.Name].Direction = ParameterDirection.Input;
                        }
                    }
                }
                // Opening waits until the command is built, so a validation error never opens a
                // connection.
                connection.Open();
                // The affected-row count is discarded, so a statement touching no rows still
                // reports Success.
                cmd.ExecuteNonQuery();
                output.Status = TaskStatus.Success;
            }
            catch(Exception ex)
            {
                // Validation, connection and SQL errors all end here instead of propagating to the
                // caller.
                output.Status = TaskStatus.Failure;
                output.ErrorMessage = ex.Message;
            }
            finally
            {
                if(connection!=null)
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
}
