/*
 * Runs one MySQL command, either inline SQL or a stored procedure with input parameters, against
 * the connection string from taskPropertiesJson, and discards any result. Validation failures and
 * database errors are rethrown. The finally block closes the connection whether or not the command
 * succeeded.
 */
using JalnoVel.Core;
using MySql.Data.MySqlClient;
using Newtonsoft.Json;
using System;
using System.Data;

namespace JalnoVel.Core.Tasks.ErrorNotification
{
    public class MySqlDataWriter:IErrorNotificationTask
    {
        public void Run(TaskMessage input, string taskPropertiesJson)
        {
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
                // Exactly one of CommandText and StoredProcedureName must be set, and empty
                // strings count as absent: CommandText "" with StoredProcedureName "proc" selects
                // the procedure.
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
                            // The "@" prefix is added here: Name "id" becomes parameter "@id", and
                            // a name already starting with "@" would become "@@id". The indexer
                            // reads the parameter back by that same key to mark it as input.
                            cmd.Parameters.AddWithValue("@" + spParam.Name, spParam.Value);
                            cmd.Parameters["@" + spParam.Name].Direction = ParameterDirection.Input;
                        }
                    }
                }
                // The connection opens only after the command is fully built, so a validation
                // error never opens one.
                connection.Open();
                cmd.ExecuteNonQuery();
            }
            catch(Exception ex)
            {
                throw ex;
            }
            finally
            {
                // If Open itself failed, the state is not Open and nothing is closed.
                if(connection!=null)
                { 
                    if (connection.State == ConnectionState.Open)
                    {
                        connection.Close();
                    }
                }
            }
        }
    }
}
