/*
 * Declares the Success and Failure status and the contracts that the task kinds implement, which
 * differ only in shape: some transform a message, some produce messages from properties alone, and
 * some consume a message and return nothing.
 */
using System.Collections.Generic;
using System.Threading.Tasks;

namespace JalnoVel.Core
{
    public enum TaskStatus
    {
        Success,
        Failure
    }

    public interface IWorkflowTask
    {
        TaskMessage Run(TaskMessage input, string taskPropertiesJson);
    }

    public interface IIncommingTask
    {
        TaskMessage Run(string taskPropertiesJson);
    }

    public interface IOutgoingTask
    {
        void Run(TaskMessage input, string taskPropertiesJson);
    }


    public interface IPublisherTask
    {
        List<TaskMessage> Run(string taskPropertiesJson);
    }

    public interface ISubscriberTask
    {
        void Run(TaskMessage input, string taskPropertiesJson);
    }

    public interface IWorkflowSplitterTask
    {
         SplitTaskMessage Run(TaskMessage input, string taskPropertiesJson);
    }

    /// <summary>
    /// Implemented by the ErrorHandler tasks shown, which catch exceptions and record them in the
    /// Status and ErrorMessage of the returned message.
    /// </summary>
    public interface IErrorHandlerTask
    {
        TaskMessage Run(TaskMessage input, string taskPropertiesJson);
    }

    public interface IErrorNotificationTask
    {
        void Run(TaskMessage input, string taskPropertiesJson);
    }
}
