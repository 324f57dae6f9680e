/*
 * Executes a MySQL statement or stored procedure from the task properties without reading results,
 * leaves the message body untouched and sets only Status or ErrorMessage on the returned input
 * object. Validation, command building and parameter binding follow the same rules as
 * MySqlDataConnector: a connection string is required, and exactly one of CommandText or
 * StoredProcedureName must be set.
 */
using MySql.Data.MySqlClient;
using Newtonsoft.Json;
using System;
using System.Data;
using System.Threading.Tasks;

namespace JalnoVel.Core.Tasks.ErrorHandler
{
    public class MySqlDataWriter: IErrorHandlerTask
    {
        public TaskMessage Run(TaskMessage input, string taskPropertiesJson)
        {
            TaskMessage ret = input;
            // Declared outside the try block so the finally block can still close it after any
            // failure.
            MySqlConnection sqlConn = null;

            try
            {
                if (string.IsNullOrEmpty(taskPropertiesJson))
                {
                    throw new Exception("TaskProperties for MySqlDataWriter cannot be NULL");
                }

                MySqlConfiguration config = JsonConvert.DeserializeObject<MySqlConfiguration>(taskPropertiesJson);

                if (string.IsNullOrEmpty(config.ConnectionString))
                {
                    throw new Exception("ConnectionString cannotbe NULL");
                }

                // Together these two checks allow exactly one command source: a configuration with
                // neither fails here, and one with both fails below.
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
                    // Parameters apply only to stored procedures; when CommandText is used, any
                    // configured parameters are ignored.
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

                // The affected row count and any result rows are discarded; only an exception
                // marks failure.
                command.ExecuteNonQuery();

                ret.Status = TaskStatus.Success;

            }
            catch (Exception ex)
            {
                ret.Status = TaskStatus.Failure;
                ret.ErrorMessage = ex.Message;
            }
            finally
            {
                // Closing only an open connection avoids acting on one whose Open call failed.
                if (sqlConn != null && sqlConn.State == ConnectionState.Open)
                {
                    sqlConn.Close();
                }
            }

            return ret;
        }
    }
}
