/*
 * Rewrites the message body with a JUST transformation whose template is read from a MySQL table,
 * using the connection string carried on the message's environment. The task properties give only
 * the transformer row id, and the TransformerJson column of the first matching row is the
 * template. The input message itself is changed and returned; exceptions raised inside the work
 * are caught and recorded as Status Failure with the exception text in ErrorMessage.
 */
using MySql.Data.MySqlClient;
using Newtonsoft.Json;
using System;
using System.Data;
using System.Text;
using System.Threading.Tasks;

namespace JalnoVel.Core.Tasks.ErrorHandler
{
    public class JsonTransformer : IErrorHandlerTask
    {
        public TaskMessage Run(TaskMessage input, string taskPropertiesJson)
        {
            TaskMessage ret = input;
            MySqlConnection sqlConn = null;

            try
            {
                if (string.IsNullOrEmpty(taskPropertiesJson))
                {
                    throw new Exception("TaskProperties for JsonTransformer cannot be NULL");
                }

                // A properties JSON without TransformerID leaves it at 0, so the query then looks
                // for row 0.
                TransformerConfiguration config = JsonConvert.DeserializeObject<TransformerConfiguration>(taskPropertiesJson);
                sqlConn = new MySqlConnection(input.Environment.ConnectionString);
                MySqlCommand command = new MySqlCommand("SELECT TransformerJson FROM transformer WHERE idTransformer = " + config.TransformerID.ToString(), sqlConn);
                command.CommandType = CommandType.Text;

                sqlConn.Open();

                var sqlData = command.ExecuteReader();
                string jsonTransformer = null;
                while (sqlData.Read())
                {
                    jsonTransformer = sqlData.GetString("TransformerJson");
                    // Only the first row is used; if no row matches, the template stays null.
                    break;
                }
                ret.MessageBodyJson = JUST.JsonTransformer.Transform(jsonTransformer, input.MessageBodyJson);
                ret.Status = TaskStatus.Success;
            }
            catch (Exception ex)
            {
                ret.Status = TaskStatus.Failure;
                ret.ErrorMessage = ex.Message;

            }
            finally
            {
                // If Open threw, the state is not Open and nothing is closed.
                if (sqlConn != null && sqlConn.State == ConnectionState.Open)
                {
                    sqlConn.Close();
                }
            }

            return ret;
        }
    }

    class TransformerConfiguration
    {
        public int TransformerID { get; set; }
    }
}
