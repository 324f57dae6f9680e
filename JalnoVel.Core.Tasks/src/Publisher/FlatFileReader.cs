/*
 * Parses one delimited text file into a FlatFile and returns it as JSON in a single TaskMessage.
 * The text is split into lines by the record delimiters, each line is classed as header, footer or
 * data by substring match, and data lines are split into cells. All exceptions are caught: they
 * become a Failure message carrying the exception text, and the file is then left on disk.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using System.IO;

namespace JalnoVel.Core.Tasks.Publisher
{
    /// <summary>
    /// Reads one flat file into a single message and deletes the file after a successful read.
    /// </summary>
    public class FlatFileReader : IPublisherTask
    {
        List<TaskMessage> IPublisherTask.Run(string taskPropertiesJson)
        {
            List<TaskMessage> output = new List<TaskMessage>();
            TaskMessage taskMessage = new TaskMessage();
            try
            {
                if (string.IsNullOrEmpty(taskPropertiesJson))
                {
                    throw new Exception("TaskProperties for FlatFileWriter cannot be NULL");
                }
                FlatFileInConfiguration taskConfig = JsonConvert.DeserializeObject<FlatFileInConfiguration>(taskPropertiesJson);
                if (string.IsNullOrEmpty(taskConfig.FileName))
                {
                    throw new Exception("TaskProperties for FileName cannot be NULL");
                }
                // Only a null list is replaced by a default; an empty list from configuration is
                // kept, and String.Split then breaks on whitespace instead.
                if(taskConfig.FieldDelimiter == null)
                {
                    taskConfig.FieldDelimiter = new List<string> { "," };
                }
                if (taskConfig.RecordDelimiter == null)
                {
                    // Both CRLF and LF line endings split lines cleanly: "a\r\nb\nc" gives
                    // ["a","b","c"].
                    taskConfig.RecordDelimiter = new List<string> { "\r\n","\n" };
                }

                FlatFile result = null;
                // The whole file is read into memory. A trailing line ending yields a final empty
                // string, so "a,b\n" becomes rows ["a,b", ""].
                string[] rows = File.ReadAllText(taskConfig.FileName).Split(taskConfig.RecordDelimiter.ToArray(), StringSplitOptions.None);
                if (rows != null)
                {
                    foreach (var row in rows)
                    {
                        // Header and footer tests are substring matches anywhere in the line; a
                        // line matching both is stored as a header, because isHeader is checked
                        // first.
                        bool isHeader = false, isTrailer = false;
                        if (taskConfig.HeaderIdentifier != null)
                        {
                            foreach (var value in taskConfig.HeaderIdentifier)
                            {
                                if (row.Contains(value))
                                {
                                    isHeader = true;
                                    break;
                                }
                            }
                        }
                        if (taskConfig.FooterIdentifier != null)
                        {
                            foreach (var value in taskConfig.FooterIdentifier)
                            {
                                if (row.Contains(value))
                                {
                                    isTrailer = true;
                                    break;
                                }
                            }
                        }
                        if (isHeader)
                        {
                            // The FlatFile and each of its lists are created on first use, so a
                            // section that never occurs stays null and serializes as null.
                            if(result == null)
                            {
                                result = new FlatFile();
                            }
                            if(result.Headers == null)
                            {
                                result.Headers = new List<string>();
                            }
                            result.Headers.Add(row);
                        }
                        else if (isTrailer)
                        {
                            if(result == null)
                            {
                                result = new FlatFile();
                            }
                            if(result.Footers == null)
                            {
                                result.Footers = new List<string>();
                            }
                            result.Footers.Add(row);
                        }
                        else
                        {
                            // Empty cells are kept (StringSplitOptions.None): "a,,b" gives
                            // ["a","","b"], and an empty line gives one empty cell, so the
                            // trailing empty string above becomes a row with Cells [""].
                            string[] columns = row.Split(taskConfig.FieldDelimiter.ToArray(), StringSplitOptions.None);
                            if(columns != null)
                            {
                                DataRow dataRow = null;
                                foreach(var column in columns)
                                {
                                    if(dataRow == null)
                                    {
                                        dataRow = new DataRow();
                                    }
                                    if(dataRow.Cells == null)
                                    {
                                        dataRow.Cells = new List<string>();
                                    }
                                    dataRow.Cells.Add(column);
                                }
                                if(result == null)
                                {
                                    result = new FlatFile();
                                }
                                if(result.Rows == null)
                                {
                                    result.Rows = new List<DataRow>();
                                }
                                if(dataRow != null)
                                {
                                    result.Rows.Add(dataRow);
                                }
                            }
                        }
                    }
                }
                // Split always returns at least one element, so result is non-null here even for
                // an empty file.
                taskMessage.MessageBodyJson = JsonConvert.SerializeObject(result);
                // Deletion comes after serialization, so a file is removed only once its content
                // is in the message; if the delete fails, a Failure message results even though
                // MessageBodyJson was already set.
                File.Delete(taskConfig.FileName);
                taskMessage.Status = TaskStatus.Success;
            }
            catch (Exception ex)
            {
                taskMessage.Status = TaskStatus.Failure;
                taskMessage.ErrorMessage = ex.Message;
            }
            // Exactly one message is returned, whether the run succeeded or failed.
            output.Add(taskMessage);
            return output;
        }
    }
}
