/*
 * Workflow step that returns the input message unchanged and ignores the task properties.
 */
namespace JalnoVel.Core.Tasks.Workflow
{
    public class Passthrough : IWorkflowTask
    {
        public TaskMessage Run(TaskMessage input, string taskPropertiesJson)
        {
            return input;
        }
    }
}
