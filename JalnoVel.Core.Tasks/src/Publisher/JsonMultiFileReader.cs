/*
 * Turns every .json file in a folder into its own Success message, with the file text as the body,
 * and deletes each file after reading it. The content is passed through without parsing.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;

namespace JalnoVel.Core.Tasks.Publisher
{
    public class JsonMultiFileReader : IPublisherTask
    {
        public List<TaskMessage> Run(string taskPropertiesJson)
        {
            List<TaskMessage> output = new List<TaskMessage>();

            try
            {
                if (string.IsNullOrEmpty(taskPropertiesJson))
                {
                    throw new Exception("TaskProperties for JsonMultiFileReader cannot be NULL");
                }
                FolderConfig taskConfig = JsonConvert.DeserializeObject<FolderConfig>(taskPropertiesJson);
                // Only the top level of DirectoryName is searched, and the search pattern is fixed
                // to *.json.
                string[] files = Directory.GetFiles(taskConfig.DirectoryName, "*.json");
                if(files != null)
                {
                    foreach(string file in files)
                    {
                        TaskMessage taskMessage = new TaskMessage();
                        taskMessage.MessageBodyJson = File.ReadAllText(file);
                        File.Delete(file);
                        taskMessage.Status = TaskStatus.Success;
                        output.Add(taskMessage);
                    }
                }
            }
            catch (Exception ex)
            {
                // A failure stops the loop: messages for files already read stay in the list with
                // this Failure message appended, and the failing file and any later ones remain on
                // disk.
                TaskMessage taskMessage = new TaskMessage();
                taskMessage.Status = TaskStatus.Failure;
                taskMessage.ErrorMessage = ex.Message;
                output.Add(taskMessage);
            }
            return output;
        }
    }
}
