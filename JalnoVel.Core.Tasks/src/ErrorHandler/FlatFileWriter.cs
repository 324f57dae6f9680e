/*
 * Renders a message body shaped as a FlatFile (headers, rows of cells, footers) as delimited text
 * and writes it to the configured file, as an error-handler step. The settings come from
 * taskPropertiesJson. A comma is the default field delimiter and a newline the default record
 * delimiter when either is null. Any failure, from parsing, validation or file IO, is caught and
 * reported through Status and ErrorMessage on the returned message rather than thrown. The body
 * itself is left as it was.
 */
using JalnoVel.Core;
using Newtonsoft.Json;
using System;
using System.IO;
using System.Threading.Tasks;

namespace JalnoVel.Core.Tasks.ErrorHandler
{
    public class FlatFileWriter : IErrorHandlerTask
    {
        public TaskMessage Run(TaskMessage input, string taskPropertiesJson)
        {
            // Only Status and ErrorMessage are set on this message, so the body passes on
            // unchanged.
            TaskMessage output = input;
            try
            {
                if (string.IsNullOrEmpty(taskPropertiesJson))
                {
                    throw new Exception("TaskProperties for FlatFileWriter cannot be NULL");
                }
                FlatFileOutConfiguration taskProperties = JsonConvert.DeserializeObject<FlatFileOutConfiguration>(taskPropertiesJson);
                if(string.IsNullOrEmpty(taskProperties.FileName))
                {
                    throw new Exception("TaskProperties for FileName cannot be NULL");
                }
                // Only null gets the default; an empty string stays empty, and fields or records
                // are then joined with nothing between them.
                if(taskProperties.FieldDelimiter == null)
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
                // A body of JSON null gives a null flatFile, and the file is still written, empty.
                FlatFile flatFile = JsonConvert.DeserializeObject<FlatFile>(input.MessageBodyJson);
                if (flatFile != null)
                {
                    if (flatFile.Headers != null)
                    {
                        foreach (string header in flatFile.Headers)
                        {
                            
                            // Each header becomes its own record: headers "H1" and "H2" with "\n"
                            // give "H1\nH2\n".
                            fileContent += header + recordDelimiter;
                        }
                    }

                    if (flatFile.Rows != null)
                    {
                        foreach (DataRow dataRow in flatFile.Rows)
                        {
                            // A row with null Cells is skipped entirely and leaves no empty record
                            // behind.
                            if (dataRow.Cells != null)
                            {
                                string row = string.Empty;
                                foreach (string cell in dataRow.Cells)
                                {
                                    // Every cell, the last one included, is followed by the field
                                    // delimiter: cells a and b give "a,b," before the record
                                    // delimiter.
                                    row +=  cell + fieldDelimiter;
                                }
                                fileContent +=  row + recordDelimiter;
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

                // WriteAllText replaces any existing file at that path.
                File.WriteAllText(taskProperties.FileName, fileContent);
                output.Status = TaskStatus.Success;
            }
            catch(Exception ex)
            {
                output.Status = TaskStatus.Failure;
                output.ErrorMessage = ex.Message;
            }
            return output;
        }
    }
}
