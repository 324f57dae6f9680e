/*
 * Writes a message whose body is FlatFile JSON out as a delimited text file, replacing any
 * existing file. Headers, then data rows, then footers are appended to one string with the
 * configured delimiters. Errors propagate to the caller.
 */
using Newtonsoft.Json;
using System;
using System.IO;

namespace JalnoVel.Core.Tasks.Subscriber
{
    public class FlatFileWriter : ISubscriberTask
    {
        public void Run(TaskMessage input, string taskPropertiesJson)
        {
            try
            {
                if (string.IsNullOrEmpty(taskPropertiesJson))
                {
                    throw new Exception("TaskProperties for FlatFileWriter cannot be NULL");
                }
                FlatFileOutConfiguration taskConfig = JsonConvert.DeserializeObject<FlatFileOutConfiguration>(taskPropertiesJson);
                if (string.IsNullOrEmpty(taskConfig.FileName))
                {
                    throw new Exception("TaskProperties for FileName cannot be NULL");
                }

                // Only null falls back to a default; an empty delimiter from configuration is kept
                // and joins values with nothing.
                if (taskConfig.FieldDelimiter == null)
                {
                    taskConfig.FieldDelimiter = ",";
                }
                if (taskConfig.RecordDelimiter == null)
                {
                    taskConfig.RecordDelimiter = "\n";
                }
                string fieldDelimiter = taskConfig.FieldDelimiter;
                string recordDelimiter = taskConfig.RecordDelimiter;

                string result = string.Empty;

                // A body of JSON null yields a null FlatFile, and an empty file is then written.
                FlatFile flatFile = JsonConvert.DeserializeObject<FlatFile>(input.MessageBodyJson);
                if(flatFile != null)
                {
                    if(flatFile.Headers != null)
                    {
                        foreach(var header in flatFile.Headers)
                        {
                            result = result + header + recordDelimiter;
                        }
                    }
                    if(flatFile.Rows != null)
                    {
                        foreach(var row in flatFile.Rows)
                        {
                            // Rows whose Cells is null are skipped without emitting a record
                            // delimiter.
                            if(row.Cells != null)
                            {
                                string rowValue = string.Empty;
                                foreach(var cell in row.Cells)
                                {
                                    // Every cell, including the last, is followed by the field
                                    // delimiter. So Headers ["H"], Rows [["a","b"]] and Footers
                                    // ["T"] with the defaults give "H\na,b,\nT\n".
                                    rowValue = rowValue + cell + fieldDelimiter;
                                }
                                result = result + rowValue + recordDelimiter;
                            }
                        }
                    }
                    if(flatFile.Footers != null)
                    {
                        foreach(var footer in flatFile.Footers)
                        {
                            result = result + footer + recordDelimiter;
                        }
                    }
                }

                // Reading this back with the flat-file readers gives an extra empty cell in each
                // row, and an extra empty final row, because of the trailing delimiters.
                File.WriteAllText(taskConfig.FileName, result);
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }
    }

}
