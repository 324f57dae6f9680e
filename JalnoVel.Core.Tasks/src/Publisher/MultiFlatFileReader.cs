/*
 * Parses every file that matches a folder and pattern as a delimited flat file, yielding one
 * Success message per file with the FlatFile serialized as JSON. Run lists the files, reads and
 * deletes each in turn, and hands the text to GetResult. GetResult splits the text into lines by
 * the record delimiters, classes each line as header, footer or data, and splits data lines into
 * cells. The first error ends the run and appends one Failure message after any earlier successes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using System.IO;

namespace JalnoVel.Core.Tasks.Publisher
{
    public class MultiFlatFileReader : IPublisherTask
    {
        List<TaskMessage> IPublisherTask.Run(string taskPropertiesJson)
        {
            List<TaskMessage> output = new List<TaskMessage>();

            try
            {
                if (string.IsNullOrEmpty(taskPropertiesJson))
                {
                    throw new Exception("TaskProperties for JsonMultiFileReader cannot be NULL");
                }
                // No defaults are applied here: RecordDelimiter must be set, and so must
                // FieldDelimiter once a data line occurs, or ToArray on a null list throws and the
                // run fails.
                MultiFlatFileInConfiguration taskConfig = JsonConvert.DeserializeObject<MultiFlatFileInConfiguration>(taskPropertiesJson);

                // Pattern uses Directory.GetFiles wildcards, such as "*.csv"; only the top level
                // of the folder is searched.
                string[] files = Directory.GetFiles(taskConfig.FolderName, taskConfig.Pattern);

                if (files != null)
                {
                    foreach (string file in files)
                    {
                        TaskMessage taskMessage = new TaskMessage();
                        string fileContents = File.ReadAllText(file);
                        FlatFile flatfile = GetResult(taskConfig, fileContents);
                        // GetResult runs before deletion, so a file whose parsing throws stays on
                        // disk.
                        File.Delete(file);
                        taskMessage.MessageBodyJson = JsonConvert.SerializeObject(flatfile);
                        taskMessage.Status = TaskStatus.Success;
                        output.Add(taskMessage);
                    }
                }
            }
            catch (Exception ex)
            {
                TaskMessage taskMessage = new TaskMessage();
                taskMessage.Status = TaskStatus.Failure;
                taskMessage.ErrorMessage = ex.Message;
                output.Add(taskMessage);
            }
            return output;
        }

        /// <summary>
        /// Builds a FlatFile from one file's text. The result is never null, because Split returns
        /// at least one line, so even empty text gives one data row with a single empty cell.
        /// </summary>
        private FlatFile GetResult(MultiFlatFileInConfiguration taskConfig, string input)
        {
            FlatFile output = null;
            string[] rows = input.Split(taskConfig.RecordDelimiter.ToArray(), StringSplitOptions.None);
            if (rows != null)
            {
                foreach (var row in rows)
                {
                    // A line containing any HeaderIdentifier substring is a header; otherwise any
                    // FooterIdentifier substring makes it a footer, so a header wins when both
                    // match. Example with header "HDR", footer "TRL", RecordDelimiter ["\n"] and
                    // FieldDelimiter ["|"]: "HDR|1\nx|y\nTRL|1" gives Headers ["HDR|1"], one row
                    // ["x","y"] and Footers ["TRL|1"].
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
                        // Sections are created only when needed, so a file without headers
                        // serializes Headers as null rather than as an empty list.
                        if (output == null)
                        {
                            output = new FlatFile();
                        }
                        if (output.Headers == null)
                        {
                            output.Headers = new List<string>();
                        }
                        output.Headers.Add(row);
                    }
                    else if (isTrailer)
                    {
                        if (output == null)
                        {
                            output = new FlatFile();
                        }
                        if (output.Footers == null)
                        {
                            output.Footers = new List<string>();
                        }
                        output.Footers.Add(row);
                    }
                    else
                    {
                        // Empty cells are kept, so "a||b" with delimiter "|" gives ["a","","b"].
                        string[] columns = row.Split(taskConfig.FieldDelimiter.ToArray(), StringSplitOptions.None);
                        if (columns != null)
                        {
                            DataRow dataRow = null;
                            foreach (var column in columns)
                            {
                                if (dataRow == null)
                                {
                                    dataRow = new DataRow();
                                }
                                if (dataRow.Cells == null)
                                {
                                    dataRow.Cells = new List<string>();
                                }
                                dataRow.Cells.Add(column);
                            }
                            if (output == null)
                            {
                                output = new FlatFile();
                            }
                            if (output.Rows == null)
                            {
                                output.Rows = new List<DataRow>();
                            }
                            if (dataRow != null)
                            {
                                output.Rows.Add(dataRow);
                            }
                        }
                    }
                }
            }
            return output;
        }
    }
}
