/*
 * Error-handler step that returns its input message untouched and ignores the task properties.
 */
namespace JalnoVel.Core.Tasks.Workflow.ErrorHandler
{
    public class Passthrough : IErrorHandlerTask
    {
        public TaskMessage Run(TaskMessage input, string taskPropertiesJson)
        {
            return input;
        }
    }
}
