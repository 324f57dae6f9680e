using System.Collections.Generic;

using Newtonsoft.Json;

namespace JalnoVel.Workflow.Models
{
    public class BusinessLogic
    {
        public Task Start { get; set; }
        public List<Task> Tasks { get; set; }
        public int TaskRetries { get; set; }
        public string OnFailure { get; set; }


        /// <summary>
        /// Copies retries and failure handling as they are and converts Start and each task so
        /// their settings become JSON strings.
        /// </summary>
        public BusinessLogic(JalnoVel.Workflow.BusinessLogic bl)
        {
            this.TaskRetries = bl.TaskRetries;
            this.OnFailure = bl.OnFailure;

            if (bl.Start != null)
            {
                this.Start = new Task()
                {
                    Identifier = bl.Start.Identifier,
                    IncommingTaskID = bl.Start.IncommingTaskID,
                    IncommingTaskProperties = bl.Start.IncommingTaskProperties == null ? null : JsonConvert.SerializeObject(bl.Start.IncommingTaskProperties),
                    Next = bl.Start.Next,
                    OnFailure = bl.Start.OnFailure,
                    RunCondition = bl.Start.RunCondition == null ? null : JsonConvert.SerializeObject(bl.Start.RunCondition),
                    TaskID = bl.Start.TaskID,
                    TaskProperties = bl.Start.TaskProperties == null ? null : JsonConvert.SerializeObject(bl.Start.TaskProperties),
                    TaskRetries = bl.Start.TaskRetries,
                };
            }
            // Tasks stays null when the source has no tasks or an empty list, never an empty list.
            if (bl.Tasks != null)
            {
                foreach (var task in bl.Tasks)
                {
                    // The list is created lazily on the first task, which is why an empty source
                    // yields null.
                    if (this.Tasks == null)
                    {
                        this.Tasks = new List<Task>();
                    }
                    this.Tasks.Add(new Task()
                    {
                        Identifier = task.Identifier,
                        IncommingTaskID = task.IncommingTaskID,
                        IncommingTaskProperties = task.IncommingTaskProperties == null ? null : JsonConvert.SerializeObject(task.IncommingTaskProperties),
                        Next = task.Next,
                        OnFailure = task.OnFailure,
                        RunCondition = task.RunCondition == null ? null : JsonConvert.SerializeObject(task.RunCondition),
                        TaskID = task.TaskID,
                        TaskProperties = task.TaskProperties == null ? null : JsonConvert.SerializeObject(task.TaskProperties),
                        TaskRetries = task.TaskRetries,
                    });
                }
            }
        }
    }
}
