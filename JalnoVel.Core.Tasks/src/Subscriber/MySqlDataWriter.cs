/*
 * Executes one MySQL text command or stored procedure for a message and discards the affected-row
 * count. Configuration is validated and the command built; the connection is opened just before
 * execution and closed in finally. Errors propagate to the caller. The command comes only from
 * configuration.
 */
using System;
using Newtonsoft.Json;
using MySql.Data.MySqlClient;
using System.Data;

namespace JalnoVel.Core.Tasks.Subscriber
{
    public class MySqlDataWriter : ISubscriberTask
    {
        void ISubscriberTask.Run(TaskMessage input, string taskPropertiesJson)
        {
            MySqlConnection conn = null;
            try
            {
                if (string.IsNullOrEmpty(taskPropertiesJson))
                {
                    throw new Exception("TaskProperties for MySqlDataWriter cannot be NULL");
                }
                MySqlConfiguration taskConfig = JsonConvert.DeserializeObject<MySqlConfiguration>(taskPropertiesJson);
                if (string.IsNullOrEmpty(taskConfig.ConnectionString))
                {
                    throw new Exception("ConnectionString cannotbe NULL");
                }
                // Exactly one of CommandText and StoredProcedureName must be non-empty; otherwise
                // it throws before connecting.
                if (string.IsNullOrEmpty(taskConfig.CommandText) && string.IsNullOrEmpty(taskConfig.StoredProcedureName))
                {
                    throw new Exception("Either CommandText or StoredProcedureName needs to be present");
                }
                if (!string.IsNullOrEmpty(taskConfig.CommandText) && !string.IsNullOrEmpty(taskConfig.StoredProcedureName))
                {
                    throw new Exception("Only one of CommandText or StoredProcedureName can be present");
                }
                // The connection is created only after validation passes, so invalid settings
                // never create one.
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
                            // Configured Name "id" becomes parameter "@id"; each value is a string
                            // bound as input.
                            cmd.Parameters.AddWithValue("@" + param.Name, param.Value);
                            cmd.Parameters["@" + param.Name].Direction = ParameterDirection.Input;
                        }
                    }
                }
                conn.Open();
                // The affected-row count that ExecuteNonQuery returns is ignored; success means no
                // exception was thrown.
                cmd.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                throw ex;
            }
            finally
            {
                // This runs after both success and a rethrown error; a connection that never
                // opened is left as it is.
                if(conn != null && conn.State == ConnectionState.Open)
                {
                    conn.Close();
                }
            }
        }
    }
}
