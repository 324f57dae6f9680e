/*
 * Writes a FlatFile-shaped message body as delimited text to a configured file, as an
 * error-notification step that returns nothing. It renders exactly like the error-handler writer
 * of the same name: headers and footers one per record, each row's cells each followed by the
 * field delimiter, with comma and newline as defaults for null delimiters. Unlike that writer it
 * reports nothing on the message, and every exception is rethrown to the caller.
 */
using Newtonsoft.Json;
using System;
using System.IO;

namespace JalnoVel.Core.Tasks.ErrorNotification
{
    public class FlatFileWriter : IErrorNotificationTask
    {
        public void Run(TaskMessage input, string taskPropertiesJson)
        {
            try
            {
                if (string.IsNullOrEmpty(taskPropertiesJson))
                {
                    throw new Exception("TaskProperties for FlatFileWriter cannot be NULL");
                }
                FlatFileOutConfiguration taskProperties = JsonConvert.DeserializeObject<FlatFileOutConfiguration>(taskPropertiesJson);
                // FileName is required; a properties string of JSON null leaves taskProperties
                // null, and the resulting exception here is rethrown like any other.
                if (string.IsNullOrEmpty(taskProperties.FileName))
                {
                    throw new Exception("TaskProperties for FileName cannot be NULL");
                }
                if (taskProperties.FieldDelimiter == null)
                {
                    taskProperties.FieldDelimiter = ",";
                }
                if (taskProperties.RecordDelimiter == null)
                {
                    taskProperties.RecordDelimiter = "\n";
                }
                string fieldDelimiter = taskProperties.FieldDelimiter;
                string recordDelimiter = taskProperties.RecordDelimiter;
                string fileContent = string.Empty;
                // A body of JSON null still produces the file, empty; a null or malformed
                // MessageBodyJson throws instead.
                FlatFile flatFile = JsonConvert.DeserializeObject<FlatFile>(input.MessageBodyJson);
                if (flatFile != null)
                {
                    if (flatFile.Headers != null)
                    {
                        foreach (string header in flatFile.Headers)
                        {

                            fileContent += header + recordDelimiter;
                        }
                    }

                    if (flatFile.Rows != null)
                    {
                        foreach (DataRow dataRow in flatFile.Rows)
                        {
                            // Rows whose Cells is null add no record at all.
                            if (dataRow.Cells != null)
                            {
                                string row = string.Empty;
                                foreach (string cell in dataRow.Cells)
                                {
                                    // Example: cells 1 and 2 with delimiter ";" give "1;2;".
                                    row += cell + fieldDelimiter;
                                }
                                fileContent += row + recordDelimiter;
                            }
                        }
                    }

                    if (flatFile.Footers != null)
                    {
                        foreach (string footer in flatFile.Footers)
                        {

                            fileContent += footer + recordDelimiter;
                        }
                    }
                }

                // Overwrites any existing file; nothing is written if an earlier step threw.
                File.WriteAllText(taskProperties.FileName, fileContent);
            }
            catch(Exception ex)
            {
                throw ex;
            }
        }
    }
}
