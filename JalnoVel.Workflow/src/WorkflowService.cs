/*
 * Runs workflows stored in a MySQL database by loading task plugins through reflection and
 * recording each step's outcome through stored procedures. OnStart reads the connection string and
 * application domain from its arguments and starts two background loops that share those fields
 * and a volatile stop flag. DoWork pulls and claims queued workflows, picks their next steps from
 * the BusinessLogic JSON, runs each step's plugin and publishes the result, with retry counting
 * and OnFailure handling when a step fails. DoMoreWork pulls waiting workflows, runs the incoming
 * task bound to their current step and restarts those whose task succeeds. Task properties and run
 * conditions are JUST templates filled from the serialized workflow before use. OnStart must run
 * before either loop, since both read the fields it sets.
 */
using JalnoVel.Core;
using MySql.Data.MySqlClient;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Diagnostics;
using System.Reflection;
using System.ServiceProcess;
using System.Threading;
using Environment = JalnoVel.Core.Environment;
using JUST;

namespace JalnoVel.Workflow
{
    /// <summary>
    /// Workflow Windows Service Class
    /// </summary>
    public class WorkflowService : ServiceBase
    {
        /// <summary>
        /// Connection String,
        /// </summary>
        
        public string _connectionString;
        /// <summary>
        /// Application domain name,
        /// </summary>

        public string _applicationDomain;
        /// <summary>
        /// Runs DoWork, the loop that executes queued workflow steps; OnStop joins it, so OnStart
        /// must have assigned it before OnStop is called.
        /// </summary>
        private Thread workerThread;
        /// <summary>
        /// Runs DoMoreWork, the loop that resumes waiting workflows; OnStop joins it after
        /// workerThread.
        /// </summary>
        private Thread pollWorkerThread;
        /// <summary>
        /// Written by OnStart and OnStop on the service thread and read by both loops on their own
        /// threads; volatile makes each loop see the new value at its next check rather than a
        /// cached one.
        /// </summary>
        private volatile bool stopping;
        /// <summary>
        /// Container created by InitializeComponent and disposed in Dispose(bool) when disposing is
        /// true.
        /// </summary>
        private IContainer components;
        /// <summary>
        /// Contructor for Workflow.
        /// </summary>
        public WorkflowService()
        {
            // Only sets ServiceName and the components container; connection settings are not
            // known until OnStart receives its arguments.
            InitializeComponent();
        }
        /// <summary>
        /// Called when the Service starts.
        /// </summary>
        /// <param name="args">Takes an Array of 2 arguments, 1- "Connection String", 2- "Application domain name"</param>
        protected override void OnStart(string[] args)
        {
            // args must hold at least two entries, the connection string first and the application
            // domain second; with fewer, the array index throws IndexOutOfRangeException before
            // any thread starts. Both values are stored before the threads start, so every
            // database call and Environment built by the loops sees them.
            _connectionString = args[0];
            _applicationDomain = args[1];
            // Cleared before the threads start, so a service that was stopped and is started again
            // runs its loops anew.
            stopping = false;
            workerThread = new Thread(DoWork);
            // Background threads do not keep the process alive on their own; OnStop still joins
            // them so that work already pulled is finished.
            workerThread.IsBackground = true;
            workerThread.Start();
            pollWorkerThread = new Thread(DoMoreWork);
            pollWorkerThread.IsBackground = true;
            pollWorkerThread.Start();

        }
        /// <summary>
        /// Called to stop the execution of the service.
        /// </summary>
        protected override void OnStop()
        {
            // Each loop finishes the workflows it has already pulled, then ends.
            stopping = true;
            // Join returns only when the loop next reaches its while check; a flag set during a
            // sleep is seen only after that cycle's pull and batch are done, so stopping can take
            // the rest of the sleep plus one whole batch.
            workerThread.Join();
            pollWorkerThread.Join();
        }
        /// <summary>
        /// Thread method to poll the API and check if any waiting tasks that can be resumed.
        /// </summary>
        public void DoMoreWork()
        {
            // Checked once per cycle, before the sleep, so a stop request made mid-cycle takes
            // effect only after that cycle's sleep, pull and processing.
            while (!stopping)
            {
                // Fixed pause between polls; with nothing waiting, the loop still queries the
                // database about once a second.
                Thread.Sleep(1000);
                // A database error is logged and the next cycle tries again.
                List<Workflow> waitingWorkflows = null;
                try
                {
                    // Returns null rather than an empty list when the procedure yields no rows,
                    // hence the null check below.
                    waitingWorkflows = GetWaitingTasks();
                }
                catch (Exception Ex)
                {
                    EventLog.WriteEntry("JalnoVel.WorkflowService", Ex.Message, EventLogEntryType.Error);
                }
                if (waitingWorkflows != null)
                {
                    // Each workflow has its own try, so one failed resume is logged and the rest
                    // of the list is still processed.
                    foreach (Workflow waitingWorkflow in waitingWorkflows)
                    {
                        try
                        {
                            // A workflow without BusinessLogic JSON is skipped and stays waiting.
                            if (waitingWorkflow.BusinessLogic != null)
                            {
                                // Deserialized on every cycle from the JSON read with the row.
                                BusinessLogic BL = waitingWorkflow.BusinessLogic.ToObject<BusinessLogic>();
                                BLTask nextBLTask = null;
                                // The waiting step is matched to its definition
                                // case-insensitively, Start first and then Tasks; for example
                                // StepID "Approve" matches a task with Identifier "approve". The
                                // task ID and properties come from the Incomming fields, not from
                                // the step's own TaskID.
                                if (BL.Start.Identifier.ToLower() == waitingWorkflow.StepID.ToLower())
                                {
                                    nextBLTask = new BLTask();
                                    nextBLTask.Identifier = waitingWorkflow.StepID;
                                    nextBLTask.TaskID = BL.Start.IncommingTaskID;
                                    nextBLTask.TaskProperties = BL.Start.IncommingTaskProperties;
                                }
                                else
                                {
                                    // The first task with a matching identifier wins; with no
                                    // match nextBLTask stays null and the workflow is left as it
                                    // is.
                                    foreach (Task task in BL.Tasks)
                                    {
                                        if (task.Identifier.ToLower() == waitingWorkflow.StepID.ToLower())
                                        {
                                            nextBLTask = new BLTask();
                                            nextBLTask.Identifier = waitingWorkflow.StepID;
                                            nextBLTask.TaskID = task.IncommingTaskID;
                                            nextBLTask.TaskProperties = task.IncommingTaskProperties;
                                            break;
                                        }
                                    }
                                }
                                if (nextBLTask != null)
                                {
                                    // Looks up the plugin's assembly name, class name and version
                                    // by the incoming task ID.
                                    TechnicalTask technicalTask = GetTechnicalTask(nextBLTask.TaskID);
                                    string assemblyName = technicalTask.AssemblyName;
                                    string className = technicalTask.ClassName;
                                    string assemblyVersion = technicalTask.AssemblyVersion;
                                    IIncommingTask incomingTask = (IIncommingTask)Activator.CreateInstance(Assembly.Load(new AssemblyName(assemblyName + ", Version=" + assemblyVersion)).GetType(className));
                                    // Properties are serialized only when present; null properties
                                    // reach Run as null and skip the transform.
                                    string taskPropsJson = nextBLTask.TaskProperties == null ? null : JsonConvert.SerializeObject(nextBLTask.TaskProperties);
                                    string workflowMessageObject = JsonConvert.SerializeObject(waitingWorkflow);
                                    if (taskPropsJson != null)
                                    {
                                        // JUST treats the properties JSON as a template and fills
                                        // it from the serialized workflow, so properties can draw
                                        // values such as the body or custom properties of this
                                        // workflow.
                                        taskPropsJson = JsonTransformer.Transform(taskPropsJson, workflowMessageObject);
                                    }
                                    // Run receives only the transformed properties, not the
                                    // workflow; its output alone decides whether the workflow
                                    // resumes.
                                    TaskMessage incomingTaskOutput = incomingTask.Run(taskPropsJson);
                                    if (incomingTaskOutput != null)
                                    {
                                        // Only a Success result restarts the workflow. A null output
                                        // or any other status leaves it waiting, and it is polled
                                        // again on the next cycle.
                                        if (incomingTaskOutput.Status == TaskStatus.Success)
                                        {
                                            // The task's output becomes the new body before the
                                            // restart, so the restarted workflow carries that
                                            // output. Invalid JSON here throws, is logged, and the
                                            // workflow stays waiting.
                                            waitingWorkflow.MessageBody = JObject.Parse(incomingTaskOutput.MessageBodyJson);
                                            // Sends WorkflowID, the new body and SplitID to the
                                            // restart procedure; a database error is caught below
                                            // and logged.
                                            RestartWaitingWorkflow(waitingWorkflow);
                                        }
                                    }
                                }
                            }

                        }
                        catch (Exception Ex)
                        {
                            EventLog.WriteEntry("JalnoVel.WorkflowService", Ex.Message, EventLogEntryType.Error);
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Thread method to poll the database.
        /// </summary>
        public void DoWork()
        {
            // Same once-per-cycle stop check as DoMoreWork; a batch already pulled is finished
            // before the flag is seen.
            while (!stopping)
            {
                Thread.Sleep(1000);
                // GetPulledTasks only returns rows that ConfirmPull has claimed, and it returns
                // null when there are none. A database error is logged and the next cycle tries
                // again.
                List<Workflow> pulledTasks = null;
                try
                {
                    pulledTasks = GetPulledTasks();
                }
                catch (Exception Ex)
                {
                    EventLog.WriteEntry("JalnoVel.WorkflowService", Ex.Message, EventLogEntryType.Error);
                }
                if (pulledTasks != null)
                {
                    // Each workflow has its own try with two catches: TaskException drives retry
                    // counting and OnFailure handling, any other exception orphans the workflow.
                    foreach (Workflow pulledTask in pulledTasks)
                    {
                        try
                        {
                            // Without BusinessLogic nothing runs and nothing is published for this
                            // workflow.
                            if (pulledTask.BusinessLogic != null)
                            {
                                // Typed view of the definition used for lookups; the JObject stays
                                // on pulledTask and is serialized again with it later.
                                BusinessLogic BL = pulledTask.BusinessLogic.ToObject<BusinessLogic>();
                                List<BLTask> nextBLTask = null;
                                // A null or empty StepID means no step has run yet, so Start
                                // itself is the single step to run.
                                if (string.IsNullOrEmpty(pulledTask.StepID))
                                {
                                    nextBLTask = new List<BLTask>();
                                    nextBLTask.Add(new BLTask { TaskID = BL.Start.TaskID, Identifier = BL.Start.Identifier, TaskProperties = BL.Start.TaskProperties, OnFailure = BL.Start.OnFailure });
                                }
                                else
                                {
                                    // Otherwise the next steps are the Next identifiers of the
                                    // current step, resolved against Tasks. A null result, when
                                    // none of them match a task, skips the workflow for this cycle
                                    // with nothing published.
                                    nextBLTask = FindTaskID(BL, pulledTask.StepID);
                                }
                                if (nextBLTask == null)
                                {
                                    continue;
                                }
                                // With several next steps, each is run in turn against the same
                                // pulledTask object, reset to the pulled step, body and SplitID, so
                                // no step sees what an earlier sibling made.
                                string pulledStepID = pulledTask.StepID, pulledSplitID = pulledTask.SplitID;
                                // The body reference is kept rather than copied; restoring it
                                // works because a step replaces MessageBody with a new object and
                                // plugins only ever see it as serialized text.
                                JObject pulledBody = pulledTask.MessageBody;
                                foreach (BLTask blTask in nextBLTask)
                                {
                                    pulledTask.StepID = pulledStepID;
                                    pulledTask.SplitID = pulledSplitID;
                                    pulledTask.MessageBody = pulledBody;
                                    // A step whose RunCondition is not met is skipped silently;
                                    // the remaining steps in the list still run.
                                    if (MessagePassesConditions(pulledTask, blTask))
                                    {
                                        // Looks up the plugin's assembly, class and version for
                                        // this step's TaskID.
                                        TechnicalTask task = GetTechnicalTask(blTask.TaskID);
                                        string assemblyName = task.AssemblyName;
                                        string className = task.ClassName;
                                        string assemblyVersion = task.AssemblyVersion;
                                        // Created as object so the is-checks below can pick the
                                        // plugin kind; the first match wins, in the order workflow
                                        // task, outgoing task, splitter task.
                                        object taskInstance = Activator.CreateInstance(Assembly.Load(new AssemblyName(assemblyName + ", Version=" + assemblyVersion)).GetType(className));
                                        if (taskInstance is IWorkflowTask)
                                        {
                                            IWorkflowTask workflowTask = (IWorkflowTask)taskInstance;
                                            string taskPropsJson = blTask.TaskProperties == null ? null : JsonConvert.SerializeObject(blTask.TaskProperties);
                                            string workflowMessageObject = JsonConvert.SerializeObject(pulledTask);
                                            if (taskPropsJson != null) { taskPropsJson = JsonTransformer.Transform(taskPropsJson, workflowMessageObject); }

                                            // The message the plugin sees: the body as JSON text,
                                            // custom properties flattened to strings, this step's
                                            // identifier, the service's environment and the
                                            // effective OnFailure.
                                            JalnoVel.Core.TaskMessage taskMessage = new JalnoVel.Core.TaskMessage();
                                            taskMessage.MessageBodyJson = JsonConvert.SerializeObject(pulledTask.MessageBody);
                                            taskMessage.MessageCustomProperties = DeSerializeCustomProperties(pulledTask.CustomProperties);
                                            taskMessage.TaskIdentifier = blTask.Identifier;
                                            taskMessage.Environment = new Environment() { ApplicationDomain = _applicationDomain, ConnectionString = _connectionString };
                                            // A step-level OnFailure overrides the
                                            // BusinessLogic-wide one; an empty step value falls
                                            // back, e.g. step "" and BusinessLogic "notify" give
                                            // "notify".
                                            taskMessage.OnFailure = string.IsNullOrEmpty(blTask.OnFailure) ? BL.OnFailure : blTask.OnFailure;

                                            JalnoVel.Core.TaskMessage taskOutput = null;
                                            try
                                            {
                                                // A thrown exception is wrapped with this step's
                                                // message so the retry code knows which step failed
                                                // and which OnFailure applies.
                                                taskOutput = workflowTask.Run(taskMessage, taskPropsJson);
                                            }
                                            catch (Exception Ex)
                                            {
                                                taskMessage.ErrorMessage = Ex.Message;
                                                throw new TaskException(taskMessage);
                                            }

                                            // A null result is treated as a failure of this step
                                            // with a fixed error text.
                                            if (taskOutput == null)
                                            {
                                                taskMessage.ErrorMessage = "Null Output returned by Workflow Task";
                                                throw new TaskException(taskMessage);
                                            }

                                            if (taskOutput.Status == TaskStatus.Success)
                                            {
                                                if (pulledTask.CustomProperties == null)
                                                {
                                                    pulledTask.CustomProperties = new JObject();
                                                }
                                                if (pulledTask.StepID != null)
                                                {
                                                    // JObject.Add throws when the property already
                                                    // exists, so an existing LastExecutedTask is removed
                                                    // first. It records the step run before this one, so
                                                    // it must be written before StepID is advanced
                                                    // below.
                                                    if (pulledTask.CustomProperties.GetValue("LastExecutedTask") != null)
                                                    {
                                                        pulledTask.CustomProperties.Remove("LastExecutedTask");
                                                    }
                                                    pulledTask.CustomProperties.Add("LastExecutedTask", pulledTask.StepID);
                                                }
                                                // A success clears any error left by an earlier
                                                // failed attempt.
                                                if (pulledTask.CustomProperties.GetValue("Error") != null)
                                                {
                                                    pulledTask.CustomProperties.Remove("Error");
                                                }
                                                // From here the workflow points at the step just
                                                // run; PublishStep receives it both as StepID and as
                                                // runStepID.
                                                pulledTask.StepID = blTask.Identifier;
                                                // The plugin's output replaces the body; invalid
                                                // JSON throws a non-task exception and the outer
                                                // catch orphans the workflow.
                                                pulledTask.MessageBody = JObject.Parse(taskOutput.MessageBodyJson);
                                                // Published as success, not orphaned, with retries
                                                // 0; completed when the step has no Next entries.
                                                // Example: a step whose Next list is empty or
                                                // missing makes HasNextStep false and
                                                // workflowCompleted true.
                                                PublishStep(pulledTask, true, !HasNextStep(BL, blTask.Identifier), false, 0, blTask.Identifier);
                                            }
                                            else
                                            {
                                                // A Failure status is handled like a thrown failure,
                                                // with the plugin's own message as the error task.
                                                throw new TaskException(taskOutput);
                                            }
                                        }
                                        else if (taskInstance is IOutgoingTask)
                                        {
                                            // Outgoing tasks produce no body; any return value of
                                            // Run is not read, and the workflow keeps its current
                                            // body.
                                            IOutgoingTask workflowTask = (IOutgoingTask)taskInstance;
                                            string taskPropsJson = blTask.TaskProperties == null ? null : JsonConvert.SerializeObject(blTask.TaskProperties);
                                            string workflowMessageObject = JsonConvert.SerializeObject(pulledTask);
                                            if (taskPropsJson != null) { taskPropsJson = JsonTransformer.Transform(taskPropsJson, workflowMessageObject); }

                                            JalnoVel.Core.TaskMessage taskMessage = new TaskMessage();
                                            taskMessage.MessageBodyJson = JsonConvert.SerializeObject(pulledTask.MessageBody);
                                            taskMessage.MessageCustomProperties = DeSerializeCustomProperties(pulledTask.CustomProperties);
                                            taskMessage.TaskIdentifier = blTask.Identifier;
                                            taskMessage.Environment = new Environment() { ApplicationDomain = _applicationDomain, ConnectionString = _connectionString };
                                            taskMessage.OnFailure = string.IsNullOrEmpty(blTask.OnFailure) ? BL.OnFailure : blTask.OnFailure;

                                            try
                                            {
                                                // This try covers the bookkeeping and PublishStep as
                                                // well as Run, so a database error while publishing
                                                // is also reported as this step's failure.
                                                workflowTask.Run(taskMessage, taskPropsJson);
                                                if (pulledTask.CustomProperties == null)
                                                {
                                                    pulledTask.CustomProperties = new JObject();
                                                }
                                                if (pulledTask.StepID != null)
                                                {
                                                    if (pulledTask.CustomProperties.GetValue("LastExecutedTask") != null)
                                                    {
                                                        pulledTask.CustomProperties.Remove("LastExecutedTask");
                                                    }
                                                    pulledTask.CustomProperties.Add("LastExecutedTask", pulledTask.StepID);
                                                }
                                                if (pulledTask.CustomProperties.GetValue("Error") != null)
                                                {
                                                    pulledTask.CustomProperties.Remove("Error");
                                                }
                                                pulledTask.StepID = blTask.Identifier;
                                                // Unlike the other kinds, an outgoing step is
                                                // published with orphan true even on success, with
                                                // its body unchanged.
                                                PublishStep(pulledTask, true, !HasNextStep(BL, blTask.Identifier), true, 0, blTask.Identifier);
                                            }
                                            catch (Exception Ex)
                                            {
                                                taskMessage.ErrorMessage = Ex.Message;
                                                throw new TaskException(taskMessage);
                                            }
                                            continue;
                                        }
                                        else if (taskInstance is IWorkflowSplitterTask)
                                        {
                                            // Splitter tasks return several bodies, each published
                                            // as its own branch of the workflow.
                                            IWorkflowSplitterTask workflowTask = (IWorkflowSplitterTask)taskInstance;
                                            string taskPropsJson = blTask.TaskProperties == null ? null : JsonConvert.SerializeObject(blTask.TaskProperties);
                                            string workflowMessageObject = JsonConvert.SerializeObject(pulledTask);
                                            if (taskPropsJson != null) { taskPropsJson = JsonTransformer.Transform(taskPropsJson, workflowMessageObject); }

                                            JalnoVel.Core.TaskMessage taskMessage = new TaskMessage();
                                            taskMessage.MessageBodyJson = JsonConvert.SerializeObject(pulledTask.MessageBody);
                                            taskMessage.MessageCustomProperties = DeSerializeCustomProperties(pulledTask.CustomProperties);
                                            taskMessage.TaskIdentifier = blTask.Identifier;
                                            taskMessage.Environment = new Environment() { ApplicationDomain = _applicationDomain, ConnectionString = _connectionString };
                                            taskMessage.OnFailure = string.IsNullOrEmpty(blTask.OnFailure) ? BL.OnFailure : blTask.OnFailure;

                                            // Holds a list of body JSON strings rather than the
                                            // single body of a TaskMessage.
                                            SplitTaskMessage taskOutput = null;
                                            try
                                            {
                                                taskOutput = workflowTask.Run(taskMessage, taskPropsJson);
                                            }
                                            catch (Exception Ex)
                                            {
                                                taskMessage.ErrorMessage = Ex.Message;
                                                throw new TaskException(taskMessage);
                                            }

                                            if (taskOutput == null)
                                            {
                                                taskMessage.ErrorMessage = "Null Output returned by Workflow Task";
                                                throw new TaskException(taskMessage);
                                            }

                                            if (taskOutput.Status == TaskStatus.Success)
                                            {
                                                if (pulledTask.CustomProperties == null)
                                                {
                                                    pulledTask.CustomProperties = new JObject();
                                                }
                                                if (pulledTask.StepID != null)
                                                {
                                                    if (pulledTask.CustomProperties.GetValue("LastExecutedTask") != null)
                                                    {
                                                        pulledTask.CustomProperties.Remove("LastExecutedTask");
                                                    }
                                                    pulledTask.CustomProperties.Add("LastExecutedTask", pulledTask.StepID);
                                                }
                                                if (pulledTask.CustomProperties.GetValue("Error") != null)
                                                {
                                                    pulledTask.CustomProperties.Remove("Error");
                                                }
                                                pulledTask.StepID = blTask.Identifier;
                                                // The parent SplitID is extended once per output.
                                                // Example: parent "1" with three outputs gives
                                                // "1.1", "1.2" and "1.3"; a null parent gives ".1",
                                                // ".2" and ".3".
                                                string splitId = pulledTask.SplitID;
                                                int splitCount = 1;
                                                // Every branch is published from the same pulledTask
                                                // object, changed before each call; PublishStep
                                                // sends its fields at once, so each call stores its
                                                // own body and SplitID. An empty output list
                                                // publishes nothing.
                                                foreach (string messageJson in taskOutput.MessageBodyJson)
                                                {
                                                    // Invalid JSON in one output throws after the
                                                    // earlier branches were published; the error then
                                                    // reaches the outer catch.
                                                    pulledTask.MessageBody = JObject.Parse(messageJson);
                                                    pulledTask.SplitID = splitId + "." + splitCount.ToString();
                                                    PublishStep(pulledTask, true, !HasNextStep(BL, blTask.Identifier), false, 0, blTask.Identifier);
                                                    splitCount++;
                                                }
                                            }
                                            else
                                            {
                                                // The step's own message carries the splitter's
                                                // error, with this step's identifier and OnFailure.
                                                taskMessage.ErrorMessage = taskOutput.ErrorMessage;
                                                throw new TaskException(taskMessage);
                                            }
                                        }
                                    }
                                }
                            }
                        }
                        catch (TaskException Ex)
                        {
                            // Handling for a failed step: the error text is stored in
                            // CustomProperties, the retry count rises, and the workflow is either
                            // published as failed or handed to its OnFailure task.
                            if (pulledTask.CustomProperties == null)
                            {
                                pulledTask.CustomProperties = new JObject();
                            }
                            if (pulledTask.CustomProperties.GetValue("Error") != null)
                            {
                                pulledTask.CustomProperties.Remove("Error");
                            }
                            // Replaces any earlier error, so the stored text is always this
                            // failure's exception message.
                            pulledTask.CustomProperties.Add("Error", Ex.Message);

                            // Counts this failure on top of the value read from the row. Example:
                            // Retries 1 from the database becomes 2.
                            pulledTask.Retries++;
                            int maxTaskRetries = 0;
                            if (pulledTask.BusinessLogic != null)
                            {
                                BusinessLogic BL = pulledTask.BusinessLogic.ToObject<BusinessLogic>();
                                maxTaskRetries = BL.TaskRetries;
                                // A negative per-step value falls back to
                                // BusinessLogic.TaskRetries; any other, including the 0 returned
                                // for an identifier not found, is the limit. Example:
                                // BusinessLogic value 5 and step value 2 give a limit of 2; step
                                // value -1 gives 5.
                                int currTaskRetries = GetTaskRetries(BL, Ex.ErrorTask.TaskIdentifier);
                                maxTaskRetries = currTaskRetries < 0 ? maxTaskRetries : currTaskRetries;
                            }
                            bool retryStatus = false;
                            // retryStatus true means retries are used up. Example: limit 3 and
                            // Retries 2 before this failure becomes 3, and 3 >= 3. With a limit of
                            // 0 the first failure uses them up.
                            if (pulledTask.Retries >= maxTaskRetries)
                            {
                                retryStatus = true;
                            }
                            // Both operands of & are evaluated; the OnFailure task runs only when
                            // an OnFailure identifier is set and retries are used up.
                            if (!string.IsNullOrEmpty(Ex.ErrorTask.OnFailure) & retryStatus)
                            {
                                // call on failure task handle
                                BusinessLogic BL = pulledTask.BusinessLogic.ToObject<BusinessLogic>();
                                // The OnFailure identifier is resolved in the same BusinessLogic;
                                // 0 means no task has that identifier.
                                int onFailureTaskID = FindTaskIDByIdentifier(Ex.ErrorTask.OnFailure, BL);
                                if (onFailureTaskID != 0)
                                {
                                    TechnicalTask task = GetTechnicalTask(onFailureTaskID);
                                    string assemblyName = task.AssemblyName;
                                    string className = task.ClassName;
                                    string assemblyVersion = task.AssemblyVersion;
                                    object taskInstance = Activator.CreateInstance(Assembly.Load(new AssemblyName(assemblyName + ", Version=" + assemblyVersion)).GetType(className));
                                    // Properties of the OnFailure task, filled from the workflow
                                    // as for normal steps, which now include the Error property
                                    // just set.
                                    JObject taskProps = FindTaskPropertiesByIdentifier(Ex.ErrorTask.OnFailure, BL);
                                    string taskPropsJson = taskProps == null ? null : JsonConvert.SerializeObject(taskProps);
                                    string workflowMessageObject = JsonConvert.SerializeObject(pulledTask);
                                    if (taskPropsJson != null) { taskPropsJson = JsonTransformer.Transform(taskPropsJson, workflowMessageObject); }
                                    TaskMessage taskMessage = new TaskMessage();
                                    taskMessage.MessageBodyJson = JsonConvert.SerializeObject(pulledTask.MessageBody);
                                    taskMessage.MessageCustomProperties = DeSerializeCustomProperties(pulledTask.CustomProperties);
                                    // The failure task is given its own identifier, not the failed
                                    // step's.
                                    taskMessage.TaskIdentifier = Ex.ErrorTask.OnFailure;
                                    taskMessage.Environment = new Environment() { ApplicationDomain = _applicationDomain, ConnectionString = _connectionString };
                                    // A notification task only reports; its own error is logged,
                                    // and the workflow is published as failed and orphaned with
                                    // the OnFailure identifier as the run step.
                                    if (taskInstance is IErrorNotificationTask)
                                    {
                                        IErrorNotificationTask errorTask = taskInstance as IErrorNotificationTask;
                                        try
                                        {
                                            errorTask.Run(taskMessage, taskPropsJson);
                                        }
                                        catch (Exception Ex2)
                                        {
                                            EventLog.WriteEntry("JalnoVel.WorkflowService", Ex2.Message, EventLogEntryType.Error);
                                        }
                                        PublishStep(pulledTask, false, false, retryStatus, pulledTask.Retries, Ex.ErrorTask.OnFailure);
                                    }
                                    // A handler can recover the workflow; a thrown error or a
                                    // result other than Success publishes it as failed and
                                    // orphaned.
                                    if (taskInstance is IErrorHandlerTask)
                                    {
                                        IErrorHandlerTask errorTask = taskInstance as IErrorHandlerTask;
                                        try
                                        {
                                            // A null result throws on the Status read and is
                                            // handled by the catch below like any other handler
                                            // error.
                                            TaskMessage result = errorTask.Run(taskMessage, taskPropsJson);
                                            // A handler that reports Success resets StepID to the
                                            // failed step, takes the handler's body and publishes
                                            // success, completed when the failed step has no next
                                            // step. In this branch retryStatus is always true, so
                                            // the orphan flag is false.
                                            if (result.Status == TaskStatus.Success)
                                            {
                                                pulledTask.StepID = Ex.ErrorTask.TaskIdentifier;
                                                pulledTask.MessageBody = JObject.Parse(result.MessageBodyJson);
                                                PublishStep(pulledTask, true, !HasNextStep(BL, Ex.ErrorTask.TaskIdentifier), !retryStatus, pulledTask.Retries, Ex.ErrorTask.OnFailure);
                                            }
                                            else
                                            {
                                                PublishStep(pulledTask, false, false, retryStatus, pulledTask.Retries, Ex.ErrorTask.OnFailure);
                                            }
                                        }
                                        catch (Exception Ex2)
                                        {
                                            EventLog.WriteEntry("JalnoVel.WorkflowService", Ex2.Message, EventLogEntryType.Error);
                                            PublishStep(pulledTask, false, false, retryStatus, pulledTask.Retries, Ex.ErrorTask.OnFailure);
                                        }
                                    }
                                }
                            } else
                            {
                                // Without an OnFailure identifier, or while retries remain, the
                                // failure is published for the failed step; orphan is true only
                                // when retries are used up, so a workflow with retries left goes
                                // back with orphan false.
                                PublishStep(pulledTask, false, false, retryStatus, pulledTask.Retries, Ex.ErrorTask.TaskIdentifier);
                            }
                            // Logged after the workflow has been published, whichever path ran.
                            EventLog.WriteEntry("JalnoVel.WorkflowService", Ex.Message, EventLogEntryType.Error);
                        }
                        catch (Exception Ex)
                        {
                            // Any other error orphans the workflow at its pulled step, with the
                            // error, so that it can be restarted; the next workflows go on.
                            EventLog.WriteEntry("JalnoVel.WorkflowService", Ex.Message, EventLogEntryType.Error);
                            // Publishing is guarded here so a database error only adds a log entry
                            // and the loop moves on to the next workflow.
                            try
                            {
                                if (pulledTask.CustomProperties == null)
                                {
                                    pulledTask.CustomProperties = new JObject();
                                }
                                // The indexer adds or replaces the property, so no remove is
                                // needed here.
                                pulledTask.CustomProperties["Error"] = Ex.Message;
                                // Published as failed and orphaned with Retries unchanged. StepID
                                // is usually the pulled step, since each sibling iteration
                                // restores it; a failure after StepID was advanced, such as an
                                // invalid output body, publishes the new step instead.
                                PublishStep(pulledTask, false, false, true, pulledTask.Retries, pulledTask.StepID);
                            }
                            catch (Exception Ex2)
                            {
                                EventLog.WriteEntry("JalnoVel.WorkflowService", Ex2.Message, EventLogEntryType.Error);
                            }
                        }

                    }
                }
            }
        }

        /// <summary>
        /// Private method to get Task ID for a task with a given Task and set of identifier.
        /// </summary>
        /// <param name="identifier">Task Identifier</param>
        /// <param name="bl">Business Logic</param>
        /// <returns>TaskID</returns>
        private int FindTaskIDByIdentifier(string identifier, BusinessLogic bl)
        {
            // Start is checked first, then Tasks in order; 0 is returned when nothing matches,
            // which callers take as no task.
            int taskId = 0;
            // Case-insensitive through ToLower on both sides; a null identifier here or in the
            // definition throws NullReferenceException.
            if (identifier.ToLower() == bl.Start.Identifier.ToLower())
            {
                taskId = bl.Start.TaskID;
            }
            else
            {
                foreach (Task task in bl.Tasks)
                {
                    if (task.Identifier.ToLower() == identifier.ToLower())
                    {
                        taskId = task.TaskID;
                        break;
                    }
                }
            }
            return taskId;
        }

        /// <summary>
        /// Private method to find a task's properties for a given identifier.
        /// </summary>
        /// <param name="identifier">Task Identifier</param>
        /// <param name="bl">Business Logic</param>
        /// <returns>Matching Task Properties</returns>
        private JObject FindTaskPropertiesByIdentifier(string identifier, BusinessLogic bl)
        {
            // Start's or the first matching task's TaskProperties; null when nothing matches or
            // that task has none.
            JObject taskProps = null;
            if (identifier.ToLower() == bl.Start.Identifier.ToLower())
            {
                taskProps = bl.Start.TaskProperties;
            }
            else
            {
                foreach (Task task in bl.Tasks)
                {
                    if (task.Identifier.ToLower() == identifier.ToLower())
                    {
                        taskProps = task.TaskProperties;
                        break;
                    }
                }
            }
            return taskProps;
        }

        /// <summary>
        /// To get the task retries for a given task identified with the identifier in the business logic.
        /// </summary>
        /// <param name="bl">Business Logic</param>
        /// <param name="identifier">Task Identifier</param>
        /// <returns>Retry count - Default: 0</returns>
        private int GetTaskRetries(BusinessLogic bl, string identifier)
        {
            // Stays 0 for an identifier found nowhere; a stored value is returned as is, negatives
            // included.
            int taskRetries = 0;
            if (identifier.ToLower() == bl.Start.Identifier.ToLower())
            {
                taskRetries = bl.Start.TaskRetries;
            }
            else
            {
                foreach (Task task in bl.Tasks)
                {
                    if (task.Identifier.ToLower() == identifier.ToLower())
                    {
                        taskRetries = task.TaskRetries;
                        break;
                    }
                }
            }
            return taskRetries;
        }

        /// <summary>
        /// Checks whether the current task, identified by its identifier
        /// in a business logic, has a next step.
        /// </summary>
        /// <param name="BL">Business Logic</param>
        /// <param name="identifier">Task identifier</param>
        /// <returns>True if the task has next task identifiers</returns>
        private bool HasNextStep(BusinessLogic BL, string identifier)
        {
            // False when the step's Next list is null or empty, and also when the identifier
            // matches nothing, which callers publish as a completed workflow.
            bool hasNext = false;
            if (identifier.ToLower() == BL.Start.Identifier.ToLower())
            {
                if (BL.Start.Next != null && BL.Start.Next.Count > 0)
                {
                    hasNext = true;
                }
            }
            else
            {
                // Only the first task with a matching identifier is examined; the break ends the
                // search even when it has no Next.
                foreach (Task task in BL.Tasks)
                {
                    if (task.Identifier.ToLower() == identifier.ToLower())
                    {
                        if (task.Next != null && task.Next.Count > 0)
                        {
                            hasNext = true;
                        }
                        break;
                    }
                }
            }

            return hasNext;
        }
        /// <summary>
        /// Gets the technical task matching the task ID from the database.
        /// </summary>
        /// <param name="taskID">Task ID</param>
        /// <returns>Task based on TaskID</returns>
        private TechnicalTask GetTechnicalTask(int taskID)
        {
            MySqlConnection con = null;
            // Created up front, so with no matching row the returned object keeps its default
            // field values.
            TechnicalTask retval = new TechnicalTask();
            try
            {
                con = new MySqlConnection(_connectionString);
                // The task ID is sent as a parameter rather than joined into the SQL text.
                MySqlCommand cmd = new MySqlCommand("SELECT `AssemblyName`,`ClassName`,`AssemblyVersion` FROM `task` WHERE `idTask` = @idTask", con);
                cmd.CommandType = CommandType.Text;
                cmd.Parameters.AddWithValue("@idTask", taskID);
                con.Open();
                MySqlDataReader DR = cmd.ExecuteReader();

                // Only the first row is read; any later rows for the same ID are ignored.
                while (DR.Read())
                {
                    retval.AssemblyName = DR.GetString("AssemblyName");
                    retval.AssemblyVersion = DR.GetString("AssemblyVersion");
                    retval.ClassName = DR.GetString("ClassName");
                    break;
                }
            }
            catch (Exception Ex)
            {
                // Passed on to the caller; the finally block still closes the connection first.
                throw Ex;
            }
            finally
            {
                // Closed only if Open succeeded; a failure before Open leaves nothing open.
                if (con != null)
                {
                    if (con.State == ConnectionState.Open)
                    {
                        con.Close();
                    }
                }
            }
            return retval;
        }
        /// <summary>
        /// Get next task Id based on the Task numbering.
        /// </summary>
        /// <param name="BL">Business Logic</param>
        /// <param name="nextTaskIdentifiers">List of Task Identifiers</param>
        /// <returns>List of Task Identifiers based on passed ones</returns>
        private List<BLTask> FindNextTaskID(BusinessLogic BL, List<string> nextTaskIdentifiers)
        {
            // Stays null until a match is found, so callers get null rather than an empty list
            // when no identifier resolves.
            List<BLTask> bltaskIds = null;

            // Output keeps the order of nextTaskIdentifiers, each giving at most one task, the
            // first match in Tasks; Start is not searched. Example: Next ["B", "X", "C"] with
            // tasks B and C gives [B, C]. The list must not be null, since foreach over null
            // throws.
            foreach (string nextTaskIdentifier in nextTaskIdentifiers)
            {
                foreach (Task t in BL.Tasks)
                {
                    if (t.Identifier.ToLower() == nextTaskIdentifier.ToLower())
                    {
                        if (bltaskIds == null) { bltaskIds = new List<BLTask>(); }
                        BLTask bltask = new BLTask();
                        bltask.TaskID = t.TaskID;
                        bltask.TaskProperties = t.TaskProperties;
                        bltask.Identifier = t.Identifier;
                        bltask.OnFailure = t.OnFailure;
                        bltaskIds.Add(bltask);
                        break;
                    }
                }
            }
            return bltaskIds;
        }
        /// <summary>
        /// Get Task ID based on the Task identifier and configuration.
        /// </summary>
        /// <param name="BL">Business Logic</param>
        /// <param name="stepID">Task identifier</param>
        /// <returns>List of Task Identifiers based on passed ones</returns>
        private List<BLTask> FindTaskID(BusinessLogic BL, string stepID)
        {
            List<string> taskIds = null;

            // Start's Next list is used when stepID names Start; otherwise the first task with
            // that identifier supplies its Next, and the list is passed on as found.
            if (stepID.ToLower() == BL.Start.Identifier.ToLower())
            {
                taskIds = BL.Start.Next;
            }
            else
            {
                foreach (Task t in BL.Tasks)
                {
                    if (t.Identifier.ToLower() == stepID.ToLower())
                    {
                        taskIds = t.Next;
                        break;
                    }
                }
            }

            return FindNextTaskID(BL, taskIds);
        }
        /// <summary>
        /// Deserializes a JObject custom properties as a dictionary.
        /// </summary>
        /// <param name="customProperties">Custom properties json</param>
        /// <returns>Property name and value dictionary</returns>
        private Dictionary<string, string> DeSerializeCustomProperties(JObject customProperties)
        {
            // Null, not an empty dictionary, for a null or empty JObject.
            Dictionary<string, string> retval = null;

            if (customProperties != null)
            {
                if (customProperties.HasValues)
                {
                    foreach (JProperty customProperty in customProperties.Children())
                    {
                        if (retval == null) { retval = new Dictionary<string, string>(); }
                        // Each value is its token's text: a string value as is, a number like 3 as
                        // "3", a nested object as its JSON text.
                        retval.Add(customProperty.Name, customProperty.Value.ToString());
                    }
                }
            }

            return retval;
        } 
        /// <summary>
        /// Publishes a workflow step with its status to the database.
        /// </summary>
        private void PublishStep(Workflow message, bool success, bool workflowCompleted, bool orphan, int retries, string runStepID)
        {
            // Sends the whole workflow state and the run's outcome to one stored procedure; flags
            // go as 1 or 0, and every error reaches the caller, which decides whether it counts as
            // a task failure.
            MySqlConnection con = null;
            try
            {
                con = new MySqlConnection(_connectionString);
                MySqlCommand cmdPublish = new MySqlCommand("Orchestration_PublishWorkflowStep", con);
                cmdPublish.CommandType = CommandType.StoredProcedure;

                cmdPublish.Parameters.AddWithValue("@ApplicationDomainName", _applicationDomain);
                cmdPublish.Parameters["@ApplicationDomainName"].Direction = ParameterDirection.Input;

                cmdPublish.Parameters.AddWithValue("@WorkflowTypeName", message.WorkflowTypeName);
                cmdPublish.Parameters["@WorkflowTypeName"].Direction = ParameterDirection.Input;

                cmdPublish.Parameters.AddWithValue("@WorkflowID", message.WorkflowID);
                cmdPublish.Parameters["@WorkflowID"].Direction = ParameterDirection.Input;

                // A null body or null properties are sent as SQL-side null, not as the JSON text
                // "null".
                cmdPublish.Parameters.AddWithValue("@MessageBody", message.MessageBody == null ? null : JsonConvert.SerializeObject(message.MessageBody));
                cmdPublish.Parameters["@MessageBody"].Direction = ParameterDirection.Input;

                cmdPublish.Parameters.AddWithValue("@CustomProperties", message.CustomProperties == null ? null : JsonConvert.SerializeObject(message.CustomProperties));
                cmdPublish.Parameters["@CustomProperties"].Direction = ParameterDirection.Input;

                // StepID is the workflow's current step, while RunStepID names the step whose run
                // is reported; they differ for failures, e.g. step "B" failing after "A" sends
                // StepID "A" and RunStepID "B".
                cmdPublish.Parameters.AddWithValue("@StepID", message.StepID);
                cmdPublish.Parameters["@StepID"].Direction = ParameterDirection.Input;

                cmdPublish.Parameters.AddWithValue("@Success", success ? 1 : 0);
                cmdPublish.Parameters["@Success"].Direction = ParameterDirection.Input;

                cmdPublish.Parameters.AddWithValue("@WorkflowCompleted", workflowCompleted ? 1 : 0);
                cmdPublish.Parameters["@WorkflowCompleted"].Direction = ParameterDirection.Input;

                cmdPublish.Parameters.AddWithValue("@Orphan", orphan ? 1 : 0);
                cmdPublish.Parameters["@Orphan"].Direction = ParameterDirection.Input;

                cmdPublish.Parameters.AddWithValue("@Retries", retries);
                cmdPublish.Parameters["@Retries"].Direction = ParameterDirection.Input;

                cmdPublish.Parameters.AddWithValue("@RunStepID", runStepID);
                cmdPublish.Parameters["@RunStepID"].Direction = ParameterDirection.Input;

                // SplitID identifies the branch of a split workflow and is sent on every publish.
                cmdPublish.Parameters.AddWithValue("@In_SplitID", message.SplitID);
                cmdPublish.Parameters["@In_SplitID"].Direction = ParameterDirection.Input;

                con.Open();
                cmdPublish.ExecuteNonQuery();
            }
            catch (Exception Ex)
            {
                throw Ex;
            }
            finally
            {
                if (con != null)
                {
                    if (con.State == ConnectionState.Open)
                    {
                        con.Close();
                    }
                }
            }
        }
        /// <summary>
        /// Restarting a waiting workflo to restart.
        /// </summary>
        private void RestartWaitingWorkflow(Workflow message)
        {
            // Sends only the workflow ID, the new body and SplitID; step and custom properties are
            // not passed.
            MySqlConnection con = null;
            try
            {
                con = new MySqlConnection(_connectionString);
                MySqlCommand cmdPublish = new MySqlCommand("Orchestration_RestartWaitingWorkflow", con);
                cmdPublish.CommandType = CommandType.StoredProcedure;

                cmdPublish.Parameters.AddWithValue("@WorkflowID", message.WorkflowID);
                cmdPublish.Parameters["@WorkflowID"].Direction = ParameterDirection.Input;

                cmdPublish.Parameters.AddWithValue("@MessageBody", message.MessageBody == null ? null : JsonConvert.SerializeObject(message.MessageBody));
                cmdPublish.Parameters["@MessageBody"].Direction = ParameterDirection.Input;

                cmdPublish.Parameters.AddWithValue("@In_SplitID", message.SplitID);
                cmdPublish.Parameters["@In_SplitID"].Direction = ParameterDirection.Input;

                con.Open();
                cmdPublish.ExecuteNonQuery();
            }
            catch (Exception Ex)
            {
                throw Ex;
            }
            finally
            {
                if (con != null)
                {
                    if (con.State == ConnectionState.Open)
                    {
                        con.Close();
                    }
                }
            }
        }
        /// <summary>
        /// Get a list of Workflows.
        /// </summary>
        /// <returns>List of Workflows</returns>
        private List<Workflow> GetPulledTasks()
        {
            MySqlConnection con = null;
            // Stays null when the procedure returns no rows.
            List<Workflow> retval = null;
            try
            {
                con = new MySqlConnection(_connectionString);
                MySqlCommand cmdPull = new MySqlCommand("Orchestration_PullWorkflows", con);
                cmdPull.CommandType = CommandType.StoredProcedure;

                cmdPull.Parameters.AddWithValue("@ApplicationDomainName", _applicationDomain);
                cmdPull.Parameters["@ApplicationDomainName"].Direction = ParameterDirection.Input;

                con.Open();
                // The reader stays open while ConfirmPull opens its own connection for each row,
                // so rows are claimed one at a time during the read.
                MySqlDataReader DR = cmdPull.ExecuteReader();

                while (DR.Read())
                {
                    if (retval == null) { retval = new List<Workflow>(); }
                    // A row that cannot be read or confirmed is logged and left queued; the rows
                    // confirmed before it are still returned.
                    try
                    {
                        Workflow workflow = new Workflow();
                        // Columns are read by name, but null checks use ordinals 3, 5, 7, 8 and 9,
                        // so the procedure must return its columns in that order.
                        workflow.WorkflowID = DR.GetString("idWorkflow");
                        workflow.UniqueID = DR.GetString("UniqueID");
                        workflow.WorkflowTypeID = DR.GetInt32("idWorkflowType");
                        workflow.CustomProperties = DR.IsDBNull(3) ? null : JObject.Parse(DR.GetString("CustomProperties"));
                        workflow.StepID = DR.IsDBNull(5) ? null : DR.GetString("StepID");
                        workflow.Success = DR.GetBoolean("Success");
                        workflow.MessageBody = DR.IsDBNull(7) ? null : JObject.Parse(DR.GetString("Body"));
                        workflow.BusinessLogic = DR.IsDBNull(9) ? null : JObject.Parse(DR.GetString("BusinessLogic"));
                        workflow.WorkflowTypeName = DR.GetString("WorkflowTypeName");
                        workflow.Retries = DR.IsDBNull(8) ? 0 : DR.GetInt32("Retries");
                        workflow.SplitID = DR.GetString("SplitID");
                        // A row is returned only after its claim succeeds; ConfirmPull either
                        // returns true or throws.
                        if (ConfirmPull(workflow))
                        {
                            retval.Add(workflow);
                        }
                    }
                    catch (Exception Ex)
                    {
                        EventLog.WriteEntry("JalnoVel.WorkflowService", Ex.Message, EventLogEntryType.Error);
                    }
                }
            }
            catch (Exception Ex)
            {
                throw Ex;
            }
            finally
            {
                if (con != null)
                {
                    if (con.State == ConnectionState.Open)
                    {
                        con.Close();
                    }
                }
            }
            return retval;
        }
        /// <summary>
        /// Get a list of Waiting workflows.
        /// </summary>
        /// <returns>List of Workflows</returns>
        private List<Workflow> GetWaitingTasks()
        {
            MySqlConnection con = null;
            // Same mapping as GetPulledTasks, but rows are not claimed and there is no per-row
            // catch, so one unreadable row aborts the whole read.
            List<Workflow> retval = null;
            try
            {
                con = new MySqlConnection(_connectionString);
                MySqlCommand cmdPull = new MySqlCommand("Orchestration_PullWaitingWorkflows", con);
                cmdPull.CommandType = CommandType.StoredProcedure;

                cmdPull.Parameters.AddWithValue("@ApplicationDomainName", _applicationDomain);
                cmdPull.Parameters["@ApplicationDomainName"].Direction = ParameterDirection.Input;

                con.Open();
                MySqlDataReader DR = cmdPull.ExecuteReader();

                while (DR.Read())
                {
                    if (retval == null) { retval = new List<Workflow>(); }
                    Workflow workflow = new Workflow();
                    workflow.WorkflowID = DR.GetString("idWorkflow");
                    workflow.UniqueID = DR.GetString("UniqueID");
                    workflow.WorkflowTypeID = DR.GetInt32("idWorkflowType");
                    workflow.CustomProperties = DR.IsDBNull(3) ? null : JObject.Parse(DR.GetString("CustomProperties"));
                    workflow.StepID = DR.IsDBNull(5) ? null : DR.GetString("StepID");
                    workflow.Success = DR.GetBoolean("Success");
                    workflow.MessageBody = DR.IsDBNull(7) ? null : JObject.Parse(DR.GetString("Body"));
                    workflow.BusinessLogic = DR.IsDBNull(9) ? null : JObject.Parse(DR.GetString("BusinessLogic"));
                    workflow.WorkflowTypeName = DR.GetString("WorkflowTypeName");
                    workflow.Retries = DR.IsDBNull(8) ? 0 : DR.GetInt32("Retries");
                    workflow.SplitID = DR.GetString("SplitID");
                    retval.Add(workflow);
                }
            }
            catch (Exception Ex)
            {
                throw Ex;
            }
            finally
            {
                if (con != null)
                {
                    if (con.State == ConnectionState.Open)
                    {
                        con.Close();
                    }
                }
            }
            return retval;
        }

        /// <summary>
        /// Pull a given workflow to control the concurrent access.
        /// </summary>
        /// <param name="message">Workflow Message to pull</param>
        private bool ConfirmPull(Workflow message)
        {
            MySqlConnection con = null;
            // Becomes true only after the procedure runs without error; any error is thrown on, so
            // false is never returned.
            bool retVal = false;
            try
            {
                con = new MySqlConnection(_connectionString);
                MySqlCommand cmdPublish = new MySqlCommand("Orchestration_ConfirmPullWorkflow", con);
                cmdPublish.CommandType = CommandType.StoredProcedure;

                // The claim is keyed on UniqueID, not WorkflowID.
                cmdPublish.Parameters.AddWithValue("@in_UniqueID", message.UniqueID);
                cmdPublish.Parameters["@in_UniqueID"].Direction = ParameterDirection.Input;

                con.Open();
                cmdPublish.ExecuteNonQuery();
                retVal = true;
            }
            catch (Exception Ex)
            {
                throw Ex;
            }
            finally
            {
                if (con != null)
                {
                    if (con.State == ConnectionState.Open)
                    {
                        con.Close();
                    }
                }
            }
            return retVal;
        }
        private JObject FindConditionExpression(Workflow message, BLTask blTask)
        {
            // Deserializes BusinessLogic again on each call; it must not be null, which DoWork
            // checks before calling.
            BusinessLogic BL = message.BusinessLogic.ToObject<BusinessLogic>();
            JObject conditionExp = null;
            // Start first, then the first task with the same identifier; a step with no
            // RunCondition gives null.
            if (blTask.Identifier.ToLower() == BL.Start.Identifier.ToLower())
            {
                conditionExp = BL.Start.RunCondition;
            }
            else
            {
                foreach (Task task in BL.Tasks)
                {
                    if (task.Identifier.ToLower() == blTask.Identifier.ToLower())
                    {
                        conditionExp = task.RunCondition;
                        break;
                    }
                }
            }
            return conditionExp;
        }
        private bool MessagePassesConditions(Workflow message, BLTask blTask)
        {
            bool condPassed = false;
            JObject conditionExp = FindConditionExpression(message, blTask);
            // No condition means the step always runs.
            if (conditionExp == null)
            {
                condPassed = true;
            }
            else
            {
                string workflowMessageObject = JsonConvert.SerializeObject(message);
                // The condition JSON is a JUST template, so Evaluator and Evaluated can be filled
                // from the workflow before it is read as Operator, Evaluator and Evaluated.
                string conditionExpTransformed = JsonTransformer.Transform(JsonConvert.SerializeObject(conditionExp), workflowMessageObject);
                ConditionExpression condition = JsonConvert.DeserializeObject<ConditionExpression>(conditionExpTransformed);
                // Operators match case-insensitively and unknown ones leave the result false;
                // stringequals compares the exact, case-sensitive text.
                if (condition.Operator.ToLower() == "stringequals" && condition.Evaluator == condition.Evaluated)
                {
                    condPassed = true;
                }
                // Evaluator must contain Evaluated, e.g. Evaluator "order-42" contains Evaluated
                // "42" and passes.
                if (condition.Operator.ToLower() == "stringcontains" && condition.Evaluator.Contains(condition.Evaluated))
                {
                    condPassed = true;
                }
                // Any operator containing "math" converts both values to decimal with the current
                // culture first; text that is not a number throws, which reaches DoWork's general
                // catch and orphans the workflow. Example: Evaluator "10", Evaluated "7.5" with
                // mathgreaterthan passes, since 10 > 7.5.
                if (condition.Operator.ToLower().Contains("math"))
                {
                    decimal evaluator = Convert.ToDecimal(condition.Evaluator);
                    decimal evaluated = Convert.ToDecimal(condition.Evaluated);
                    if (condition.Operator.ToLower() == "mathequals" && evaluator == evaluated)
                    {
                        condPassed = true;
                    }
                    if (condition.Operator.ToLower() == "mathgreaterthan" && evaluator > evaluated)
                    {
                        condPassed = true;
                    }
                    if (condition.Operator.ToLower() == "mathlessthan" && evaluator < evaluated)
                    {
                        condPassed = true;
                    }
                    if (condition.Operator.ToLower() == "mathgreaterthanorequalto" && evaluator >= evaluated)
                    {
                        condPassed = true;
                    }
                    if (condition.Operator.ToLower() == "mathlessthanorequalto" && evaluator <= evaluated)
                    {
                        condPassed = true;
                    }
                }
            }
            return condPassed;
        }

        /// <summary>
        /// Disposes the designer container only when called with disposing true, then lets
        /// ServiceBase release its own resources.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }
        /// <summary>
        /// Sets the name the service reports through ServiceBase.ServiceName and creates the
        /// container that Dispose releases.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.ServiceName = "Service1";
        }
    }
}
