/*
 * Message shapes passed between tasks: publishers return lists of TaskMessage, while subscribers
 * and outgoing tasks receive one, with the payload carried as JSON text.
 */
using System;
using System.Collections.Generic;

namespace JalnoVel.Core
{
    public class TaskMessage
    {
        public Dictionary<string, string> MessageCustomProperties { get; set; }

        public string MessageBodyJson { get; set; }

        public string ErrorMessage { get; set; }

        public TaskStatus Status { get; set; }

        public string TaskIdentifier { get; set; }

        /// <summary>
        /// Inside namespace JalnoVel.Core this resolves to JalnoVel.Core.Environment, not
        /// System.Environment, because namespace members take precedence over using directives.
        /// </summary>
        public Environment Environment { get; set; }

        public string OnFailure { get; set; }
    }

    public class SplitTaskMessage
    {
        public Dictionary<string, string> MessageCustomProperties { get; set; }

        public List<string> MessageBodyJson { get; set; }

        public string ErrorMessage { get; set; }

        public TaskStatus Status { get; set; }

        public string TaskIdentifier { get; set; }

        public Environment Environment { get; set; }
    }
}
