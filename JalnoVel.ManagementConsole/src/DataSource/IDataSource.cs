/*
 * Declares the data-access contract the management console works through: reading, creating,
 * updating and removing messaging configuration (application domains, message types, publishers,
 * subscribers, tasks, listeners, subscriptions, publications, workflow types, transformers) and
 * inspecting runtime state such as active and orphaned messages and workflows and their history.
 * Every member takes its own connection string, so the contract itself sets no call order around
 * Connect. Most reads return untyped object lists, while history, transformers and ID lists come
 * back typed.
 */
using JalnoVel.ManagementConsole.DbModels;
using System.Collections.Generic;

namespace JalnoVel.ManagementConsole.DataSource
{
    /// <summary>
    /// Declared without an access modifier, so it is internal to its assembly.
    /// </summary>
    interface IDataSource
    {
        void Connect(string connectionString);

        /// <summary>
        /// Returns List&lt;object&gt;, so callers must cast each element; the element type is not
        /// fixed by this contract.
        /// </summary>
        List<object> GetApplicationDomains(string connectionString);

        List<object> GetMessageTypes(string connectionString);

        List<object> GetSubscribers(string connectionString);

        List<object> GetPublishers(string connectionString);

        List<object> GetSubscriptions(string connectionString);

        List<object> GetPublications(string connectionString);

        List<object> GetTasks(string connectionString);

        List<object> GetListeners(string connectionString);

        List<object> GetWorkflows(string connectionString);

        void CreateApplicationDomain(string applicationDomainName, string connectionString);

        void CreateMessageType(string applicationDomainName, string messageTypeName, string connectionString);

        void CreateSubscriber(string identity, string secret, string connectionString);

        void CreatePublisher(string identity, string secret, string connectionString);

        void CreateTask(string assemblyName, string className, string assemblyVersion, string taskProperties, string connectionString);

        /// <summary>
        /// Links a task to a message type by integer IDs, the same values carried as idTask and
        /// idMessageType on the model classes.
        /// </summary>
        void CreateListener(int taskID, int messageTypeID, string connectionString);

        /// <summary>
        /// conditionExpression is passed as a plain string; this contract sets no format for it.
        /// </summary>
        void CreateSubscription(int taskID, int messageTypeID, int subscriberID, string conditionExpression, string connectionString);

        void CreatePublication(int taskID, int messageTypeID, int publisherID, string connectionString);

        void CreateWorkflow(string wfTypeName, string appDomainName, string businessLogic, string connectionString);

        void RemoveApplicationDomain(int idApplicationDomain, string connectionString);

        void RemoveMessageType(int idMessageType, string connectionString);

        void RemovePublisher(int idPublisher, string connectionString);

        void RemoveSubscriber(int idSubscriber, string connectionString);

        void RemoveSubscription(int idSubscription, string connectionString);

        void RemovePublication(int idPublication, string connectionString);

        void RemoveTask(int idTask, string connectionString);

        void RemoveListener(int idListener, string connectionString);

        void RemoveWF(int idWorkflowType, string connectionString);

        List<object> GetActiveMessages(string connectionString);

        List<object> GetActiveWorkflows(string connectionString);

        List<object> GetOrphanWorkflows(string connectionString);

        List<object> GetOrphans(string connectionString);

        void SetMessageOrphan(string In_UniqueID, string connectionString);

        void RestartWorkflow(string uniqueID, string messageBody, string connectionString);

        /// <summary>
        /// One of the typed reads: rows come back as History objects selected by the string message
        /// ID.
        /// </summary>
        List<History> GetMessageHistory(string idMessage, string connectionString);

        List<History> GetWorkflowHistory(string idWorkflow, string connectionString);

        void UpdateWorkflowType(int idWorkflowType, string businessLogic, string connectionString);

        void UpdateTaskProperties(int idTask, string taskProperties, string connectionString);

        void CreateDatabase(string dbName, string connectionString);

        void ConfigureDatabase(string fileName, string connectionString);

        List<string> GetMessageIDsFromHistory(string connectionString);

        List<string> GetWorkflowIDsFromHistory(string connectionString);

        /// <summary>
        /// Transformers travel as raw JSON text on both create and update, matching
        /// Transformer.TransformerJson.
        /// </summary>
        void CreateTransformer(string transformerJson, string connectionString);

        List<Transformer> GetTransformers(string connectionString);

        void UpdateTransformer(int transformerID, string transformerJson, string connectionString);

        void RemoveTransformer(int transformerID, string connectionString);
    }
}
