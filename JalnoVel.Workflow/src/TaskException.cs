/*
 * Wraps a failed TaskMessage in an exception carrying its ErrorMessage, keeping the task for
 * handlers.
 */
using System;

using JalnoVel.Core;

namespace JalnoVel.Workflow
{
    public class TaskException : Exception
    {
        public TaskException(TaskMessage task) : base(task.ErrorMessage)
        {
            ErrorTask = task;
        }

        public TaskMessage ErrorTask { get; set; }
    }
}
