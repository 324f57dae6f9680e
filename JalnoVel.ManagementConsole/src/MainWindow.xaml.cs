/*
 * Main window of a WPF management console. It sets up a database connection, installs and removes
 * Windows services, and creates, edits and removes records through a data source. The constructor
 * keeps showing a configuration dialog until a DB config file exists, then connects, and every
 * later data-source call receives the stored connection string. Installed services are recorded in
 * a JSON services file, and LoadServices reads that file to rebuild the service nodes of the tree.
 * Selecting a tree node either reloads one category's children from the data source or shows the
 * node's tagged object in a property grid, and the menu handlers act on whichever node is
 * selected.
 */
using JalnoVel.ManagementConsole.DataSource;
using JalnoVel.ManagementConsole.DbModels;
using JalnoVel.ManagementConsole.Models;
using JalnoVel.Workflow;
using JalnoVel.Workflow.Models;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

using System;
using System.Collections.Generic;
using System.Configuration.Install;
using System.IO;
using System.Linq;
using System.Reflection;
using System.ServiceProcess;
using System.Windows;
using System.Windows.Controls;

using Task = JalnoVel.Workflow.Task;


namespace JalnoVel.ManagementConsole
{
	/// <summary>
	/// Interaction logic for MainWindow.xaml
	/// </summary>
	public partial class MainWindow : Window
	{
		/// <summary>
		/// JSON file in the working directory that lists installed services in three lists:
		/// listeners, subscribers and workflows. The install, uninstall and load methods each read
		/// it whole and write it back whole.
		/// </summary>
		private const string ServicesConfigurationFileName = "ServicesConfiguration.json";
		/// <summary>
		/// The three install handlers overwrite this file with the chosen service name immediately
		/// before calling InstallService, so it only ever holds the most recent name. Nothing in
		/// this class reads it back.
		/// </summary>
		private const string ServiceInstallFileName = "ServiceInstall.json";
		/// <summary>
		/// JSON file that holds a DBConfig with the connection string. Whether it exists decides if
		/// the constructor asks for database settings.
		/// </summary>
		private const string DbConfigFileName = "DBConfig.json";

		/// <summary>
		/// Data source behind every query, create, remove and update in this window. The
		/// constructor sets it to a MySqlDataSource before anything else runs.
		/// </summary>
		IDataSource _dataSource = null;
		/// <summary>
		/// Connection string passed as the last argument to every data-source call. It is set by
		/// the configuration dialog, by reading the DB config file, or by Connect_Click.
		/// </summary>
		string _connectionString = null;

		public MainWindow()
		{
			InitializeComponent();
			_dataSource = new MySqlDataSource();

			// The loop ends only once the config file exists. Cancelling the dialog, leaving a
			// required field empty, or getting an exception from the data source all lead back to
			// the dialog, so the window never finishes construction without a config file.
			while (!File.Exists(MainWindow.DbConfigFileName))
			{
				ConfigurationDialogWindow dlg = new ConfigurationDialogWindow();
				var result = dlg.ShowDialog();

				if (result == true)
				{
					var server = dlg.Server;
					var port = dlg.Port;
					var dbName = dlg.DbName;
					var userID = dlg.UserID;
					var pwd = dlg.Pwd;

					// The fields are checked in order and only the first empty one is reported.
					// The password is the only field that may be empty.
					if (string.IsNullOrEmpty(server))
					{
						MessageBox.Show("Server name cannot be empty");
					}
					else if (string.IsNullOrEmpty(port))
					{
						MessageBox.Show("Port cannot be empty");
					}
					else if (string.IsNullOrEmpty(dbName))
					{
						MessageBox.Show("Database Name cannot be empty");
					}
					else if (string.IsNullOrEmpty(userID))
					{
						MessageBox.Show("User Name cannot be empty");
					}
					else
					{
						try
						{
							// The database is created over a connection string that has no
							// Database part. For example, server "db", port "3306", user "u" and
							// password "p" give "Server=db;Port=3306;Uid=u;Pwd=p". After creation,
							// ";Database=" plus the name is appended, and that longer string is
							// the one stored.
							string connectionString = "Server=" + server + ";Port=" + port + ";Uid=" + userID + ";Pwd=" + pwd;
							_dataSource.CreateDatabase(dbName, connectionString);
							connectionString += ";Database=" + dbName;

							// The schema script runs only when the dialog says the database is
							// new; for an existing database only the create call above is made.
							if (!dlg.ExistingDB)
							{
								_dataSource.ConfigureDatabase("Database.sql", connectionString);
							}

							MessageBox.Show("Configuration Successful");

							DBConfig dBConfig = new DBConfig();
							dBConfig.ConnectionString = connectionString;
							// The file is written only after creation and configuration both
							// succeed. An exception skips this step, so the loop shows the dialog
							// again.
							File.WriteAllText(MainWindow.DbConfigFileName, JsonConvert.SerializeObject(dBConfig));
							_connectionString = connectionString;
						}
						catch (Exception ex)
						{
							MessageBox.Show(ex.Message);
						}
					}
				}
			}

			// The stored string is read back from the file here. This covers a start where the
			// file already existed and the loop body never ran.
			if (File.Exists(MainWindow.DbConfigFileName))
			{
				var dBConfig = JsonConvert.DeserializeObject<DBConfig>(File.ReadAllText(MainWindow.DbConfigFileName));
				_connectionString = dBConfig.ConnectionString;

				try
				{
					_dataSource.Connect(_connectionString);
				}
				catch (Exception ex)
				{
					// If the stored settings fail to connect, the config file is deleted so the
					// next start shows the configuration dialog again, and the application then
					// shuts down.
					MessageBox.Show(ex.Message + " Open the application again and reconfigure.");
					File.Delete(MainWindow.DbConfigFileName);
					Application.Current.Shutdown();
				}
			}
		}

		private void Exit_Click(object sender, RoutedEventArgs e)
		{
			Application.Current.Shutdown();
		}

		/// <summary>
		/// Adds a subscriber service. It loads or creates the services configuration, asks for a
		/// name with a fixed prefix filled in, writes the install file, installs the subscriber
		/// executable, and appends an entry only if the install did not throw. Listener_Click and
		/// Workflow_Click follow the same steps for their own executable and list.
		/// </summary>
		private void Subscriber_Click(object sender, RoutedEventArgs e)
		{
			ServicesConfiguration servicesConfiguration = null;
			if (!File.Exists(MainWindow.ServicesConfigurationFileName))
			{
				servicesConfiguration = new ServicesConfiguration();
			}
			else
			{
				servicesConfiguration = JsonConvert.DeserializeObject<ServicesConfiguration>(File.ReadAllText(MainWindow.ServicesConfigurationFileName));
			}

			// A services file that contains JSON null deserializes to null, so it is replaced with
			// an empty configuration before use.
			if(servicesConfiguration == null)
			{
				servicesConfiguration = new ServicesConfiguration();
			}

			ServiceDialogWindow dlg = new ServiceDialogWindow("Enter Service Name:", "JalnoVel.SubscriberService.");
			var result = dlg.ShowDialog();

			if (result == true)
			{
				// The install file must be written before InstallService runs, because it carries
				// the name the user just entered.
				ServiceInstallConfig serviceInstallConfig = new ServiceInstallConfig() { ServiceName = dlg.Answer };
				File.WriteAllText(MainWindow.ServiceInstallFileName, JsonConvert.SerializeObject(serviceInstallConfig));

				try
				{
					// If the install throws, control jumps to the catch block, so no entry is
					// added and the services file is left unchanged.
					InstallService("JalnoVel.Subscriber.exe");

					if (servicesConfiguration.Services == null)
					{
						servicesConfiguration.Services = new Services();
					}

					if (servicesConfiguration.Services.Subscribers == null)
					{
						servicesConfiguration.Services.Subscribers = new List<Service>();
					}

					// The entry keeps the current connection string. btnUpdate_Click later passes
					// it as the first start argument of the service.
					servicesConfiguration.Services.Subscribers.Add(new Service() { Name = dlg.Answer, ExeName = "JalnoVel.Subscriber.exe", ConnectionString = _connectionString });
					File.WriteAllText(MainWindow.ServicesConfigurationFileName, JsonConvert.SerializeObject(servicesConfiguration));
					MessageBox.Show("Service was installed successfully");
				}
				catch (Exception ex)
				{
					MessageBox.Show(ex.Message);
				}
			}

			// The service nodes are rebuilt from the file whether the dialog was accepted or
			// cancelled.
			LoadServices();
		}

		/// <summary>
		/// Same flow as Subscriber_Click, but it installs the listener executable, defaults the
		/// name with the listener prefix, and records the entry in the Listeners list.
		/// </summary>
		private void Listener_Click(object sender, RoutedEventArgs e)
		{
			ServicesConfiguration servicesConfiguration = null;
			if (!File.Exists(MainWindow.ServicesConfigurationFileName))
			{
				servicesConfiguration = new ServicesConfiguration();
			}
			else
			{
				servicesConfiguration = JsonConvert.DeserializeObject<ServicesConfiguration>(File.ReadAllText(MainWindow.ServicesConfigurationFileName));
			}

			if (servicesConfiguration == null)
			{
				servicesConfiguration = new ServicesConfiguration();
			}

			ServiceDialogWindow dlg = new ServiceDialogWindow("Enter Service Name:", "JalnoVel.ListenerService.");
			var result = dlg.ShowDialog();

			if(result == true)
			{
				ServiceInstallConfig serviceInstallConfig = new ServiceInstallConfig() { ServiceName = dlg.Answer };
				File.WriteAllText(MainWindow.ServiceInstallFileName, JsonConvert.SerializeObject(serviceInstallConfig));

				try
				{
					InstallService("JalnoVel.Listener.exe");

					if (servicesConfiguration.Services == null)
					{
						servicesConfiguration.Services = new Services();
					}

					if (servicesConfiguration.Services.Listeners == null)
					{
						servicesConfiguration.Services.Listeners = new List<Service>();
					}

					servicesConfiguration.Services.Listeners.Add(new Service() { Name = dlg.Answer, ExeName = "JalnoVel.Listener.exe", ConnectionString = _connectionString });
					File.WriteAllText(MainWindow.ServicesConfigurationFileName, JsonConvert.SerializeObject(servicesConfiguration));
					MessageBox.Show("Service was installed successfully");
				}
				catch (Exception ex)
				{
					MessageBox.Show(ex.Message);
				}
			}

			LoadServices();
		}

		/// <summary>
		/// Same flow as Subscriber_Click, but it installs the workflow executable, defaults the
		/// name with the workflow prefix, and records the entry in the Workflows list.
		/// </summary>
		private void Workflow_Click(object sender, RoutedEventArgs e)
		{
			ServicesConfiguration servicesConfiguration = null;

			if (!File.Exists(MainWindow.ServicesConfigurationFileName))
			{
				servicesConfiguration = new ServicesConfiguration();
			}
			else
			{
				servicesConfiguration = JsonConvert.DeserializeObject<ServicesConfiguration>(File.ReadAllText(MainWindow.ServicesConfigurationFileName));
			}

			if (servicesConfiguration == null)
			{
				servicesConfiguration = new ServicesConfiguration();
			}

			ServiceDialogWindow dlg = new ServiceDialogWindow("Enter Service Name:", "JalnoVel.WorkflowService.");
			var result = dlg.ShowDialog();
			if (result == true)
			{
				ServiceInstallConfig serviceInstallConfig = new ServiceInstallConfig() { ServiceName = dlg.Answer };
				File.WriteAllText(MainWindow.ServiceInstallFileName, JsonConvert.SerializeObject(serviceInstallConfig));

				try
				{
					InstallService("JalnoVel.Workflow.exe");

					if (servicesConfiguration.Services == null)
					{
						servicesConfiguration.Services = new Services();
					}

					if (servicesConfiguration.Services.Workflows == null)
					{
						servicesConfiguration.Services.Workflows = new List<Service>();
					}

					servicesConfiguration.Services.Workflows.Add(new Service() { Name = dlg.Answer, ExeName = "JalnoVel.Workflow.exe", ConnectionString = _connectionString });
					File.WriteAllText(MainWindow.ServicesConfigurationFileName, JsonConvert.SerializeObject(servicesConfiguration));
					MessageBox.Show("Service was installed successfully");
				}
				catch (Exception ex)
				{
					MessageBox.Show(ex.Message);
				}
			}
			LoadServices();
		}

		private void Uninstall_Click(object sender, RoutedEventArgs e)
		{
			// The cast assumes every selected node is a TreeViewItem, which holds for the nodes
			// this window builds.
			TreeViewItem item = (TreeViewItem)treeView.SelectedItem;
			// A menu command with no node selected does nothing.
			if (item == null)
				return;
			string str = item.Header.ToString();
			// The type is compared by its full name as a string, so only objects whose runtime
			// type is exactly Service match; derived types do not.
			if (item.Tag != null && item.Tag.GetType().ToString() == "JalnoVel.ManagementConsole.Models.Service")
			{
				// The configuration is read fresh from the file instead of from the tree, and the
				// entry to delete is found by name in that copy.
				ServicesConfiguration servicesConfiguration = JsonConvert.DeserializeObject<ServicesConfiguration>(File.ReadAllText(MainWindow.ServicesConfigurationFileName));
				var servicesObj = item.Tag as Service;

				try
				{
					// Removes the Windows service by its registered name before the configuration
					// is touched. A failure here skips the file update entirely.
					UninstallService(servicesObj.Name, servicesObj.ExeName);
					MessageBox.Show("Service has been successfully un-installed");

					// The parent node's XAML name chooses which list loses the entry. A service
					// node sits under exactly one of the three category nodes.
					if ((item.Parent as System.Windows.Controls.TreeViewItem).Name == "treeViewItemListener")
					{
						// Linear search for the position of the first entry with the same name.
						// For example, Listeners [A, B, C] with B selected ends with index 1, and
						// RemoveAt(1) leaves [A, C].
						var index = 0;
						foreach (var svc in servicesConfiguration.Services.Listeners)
						{
							if (svc.Name == servicesObj.Name)
							{
								break;
							}
							index++;
						}

						servicesConfiguration.Services.Listeners.RemoveAt(index);
					}

					if ((item.Parent as System.Windows.Controls.TreeViewItem).Name == "treeViewItemSubscriber")
					{
						var index = 0;
						foreach (var svc in servicesConfiguration.Services.Subscribers)
						{
							if (svc.Name == servicesObj.Name)
							{
								break;
							}
							index++;
						}

						servicesConfiguration.Services.Subscribers.RemoveAt(index);
					}

					if ((item.Parent as System.Windows.Controls.TreeViewItem).Name == "treeViewItemWorkflow")
					{
						var index = 0;
						foreach (var svc in servicesConfiguration.Services.Workflows)
						{
							if (svc.Name == servicesObj.Name)
							{
								break;
							}
							index++;
						}
						servicesConfiguration.Services.Workflows.RemoveAt(index);
					}

					// The file is rewritten only when the uninstall and the list removal both
					// succeeded.
					File.WriteAllText(MainWindow.ServicesConfigurationFileName, JsonConvert.SerializeObject(servicesConfiguration));
				}
				catch (Exception ex)
				{
					MessageBox.Show(ex.Message);
				}
			}

			LoadServices();
		}

		/// <summary>
		/// Rebuilds the children of the three service category nodes from the services file. Each
		/// child is labeled with the service name and tagged with its Service object, which is how
		/// Uninstall_Click and the selection handler recognize service nodes. When the file is
		/// missing, the existing children are left as they are.
		/// </summary>
		private void LoadServices()
		{
			if (File.Exists(MainWindow.ServicesConfigurationFileName))
			{
				ServicesConfiguration servicesConfiguration = JsonConvert.DeserializeObject<ServicesConfiguration>(File.ReadAllText(MainWindow.ServicesConfigurationFileName));

				// The nodes are cleared before the null checks, so a file that deserializes to
				// null, or has no Services, leaves all three categories empty.
				treeViewItemListener.Items.Clear();
				treeViewItemSubscriber.Items.Clear();
				treeViewItemWorkflow.Items.Clear();

				if (servicesConfiguration != null)
				{
					if (servicesConfiguration.Services != null)
					{
						if (servicesConfiguration.Services.Listeners != null)
						{
							foreach (var listener in servicesConfiguration.Services.Listeners)
							{
								TreeViewItem item = new TreeViewItem();
								item.Header = listener.Name;
								item.Tag = listener;
								treeViewItemListener.Items.Add(item);
							}
						}

						if (servicesConfiguration.Services.Subscribers != null)
						{
							foreach (var subscriber in servicesConfiguration.Services.Subscribers)
							{
								TreeViewItem item = new TreeViewItem();
								item.Header = subscriber.Name;
								item.Tag = subscriber;
								treeViewItemSubscriber.Items.Add(item);
							}
						}

						if (servicesConfiguration.Services.Workflows != null)
						{
							foreach (var workflow in servicesConfiguration.Services.Workflows)
							{
								TreeViewItem item = new TreeViewItem();
								item.Header = workflow.Name;
								item.Tag = workflow;
								treeViewItemWorkflow.Items.Add(item);
							}
						}
					}
				}
			}
		}

		/// <summary>
		/// Handler that fills the service nodes once when the window loads, so installed services
		/// show without any click.
		/// </summary>
		private void Init(object sender, RoutedEventArgs e)
		{
			LoadServices();
		}

		private void treeView_SelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
		{
			// The sender is the main tree, and the selected item is cast to TreeViewItem.
			TreeViewItem item = (TreeViewItem)((TreeView)sender).SelectedItem;
			// Refilling the selected node's list leaves nothing selected.
			if (item == null)
				return;
			string str = item.Header.ToString();

			// Every tab and button is switched off first, and each branch below turns on only what
			// fits the new node. This way no button carries over from the previous selection.
			tabListView.IsEnabled = false;
			tabDesignView.IsEnabled = false;
			tabProperties.IsEnabled = false;
			btnUpdate.IsEnabled = false;
			tabWFView.IsEnabled = false;

			// The Properties tab is brought to the front even though it stays disabled until a
			// branch enables it.
			tabProperties.IsSelected = true;

			btnSaveTask.IsEnabled = false;
			btnSaveTransformer.IsEnabled = false;
			
			// Category nodes are matched by their header text. A header not listed in these
			// comparisons falls through to the Tag branch at the end.
			if (str == "Services" || str == "Listener Services" || str == "Subscriber Services" || str == "Workflow Services")
			{
				LoadServices();
				// Assigning a plain object clears the property grid for category nodes.
				propertyGrid.SelectedObject = new object();
			}
			else if (str == "Configuration" || str == "Tracking")
			{
				propertyGrid.SelectedObject = new object();
			}
			else if (str == "Application Domains")
			{
				// Each data category is re-queried and its children rebuilt on every selection.
				// The model object goes in the Tag, which Remove_Click and the Tag branch below
				// use.
				treeViewItemAppDomains.Items.Clear();

				var appDomains = _dataSource.GetApplicationDomains(_connectionString);

				foreach (ApplicationDomain appDomain in appDomains)
				{
					TreeViewItem itemAppDomain = new TreeViewItem();
					itemAppDomain.Header = appDomain.Name;
					itemAppDomain.Tag = appDomain;
					treeViewItemAppDomains.Items.Add(itemAppDomain);
				}
				propertyGrid.SelectedObject = new object();
			}
			else if (str == "Message Types")
			{
				treeViewItemMessageTypes.Items.Clear();

				var messageTypes = _dataSource.GetMessageTypes(_connectionString);
				foreach (MessageType messageType in messageTypes)
				{
					TreeViewItem itemMessageType = new TreeViewItem();
					itemMessageType.Header = messageType.Name;
					itemMessageType.Tag = messageType;
					treeViewItemMessageTypes.Items.Add(itemMessageType);
				}
				propertyGrid.SelectedObject = new object();
			}
			else if (str == "Subscribers")
			{
				treeViewItemSubscribers.Items.Clear();

				var subscribers = _dataSource.GetSubscribers(_connectionString);
				foreach (Subscriber subscriber in subscribers)
				{
					TreeViewItem itemSubscriber = new TreeViewItem();
					itemSubscriber.Header = subscriber.Name;
					itemSubscriber.Tag = subscriber;
					treeViewItemSubscribers.Items.Add(itemSubscriber);
				}
				propertyGrid.SelectedObject = new object();
			}
			else if (str == "Publishers")
			{
				treeViewItemPublishers.Items.Clear();

				var publishers = _dataSource.GetPublishers(_connectionString);
				foreach (Publisher publisher in publishers)
				{
					TreeViewItem itemPublisher = new TreeViewItem();
					itemPublisher.Header = publisher.Name;
					itemPublisher.Tag = publisher;
					treeViewItemPublishers.Items.Add(itemPublisher);
				}
				propertyGrid.SelectedObject = new object();
			}
			else if (str == "Subscriptions")
			{
				treeViewItemSubscriptions.Items.Clear();

				var subscriptions = _dataSource.GetSubscriptions(_connectionString);
				foreach (Subscription subscription in subscriptions)
				{
					TreeViewItem itemSubscription = new TreeViewItem();
					itemSubscription.Header = subscription.Name;
					itemSubscription.Tag = subscription;
					treeViewItemSubscriptions.Items.Add(itemSubscription);
				}
				propertyGrid.SelectedObject = new object();
			}
			else if (str == "Publications")
			{
				treeViewItemPublications.Items.Clear();

				var publications = _dataSource.GetPublications(_connectionString);
				foreach (Publication publication in publications)
				{
					TreeViewItem itemPublication = new TreeViewItem();
					itemPublication.Header = publication.Name;
					itemPublication.Tag = publication;
					treeViewItemPublications.Items.Add(itemPublication);
				}
				// These lines repeat the disabling already done at the top of the method and
				// change nothing further.
				tabListView.IsEnabled = false;
				tabDesignView.IsEnabled = false;
				tabProperties.IsEnabled = false;
				btnUpdate.IsEnabled = false;
				propertyGrid.SelectedObject = new object();
			}
			else if (str == "Tasks")
			{
				treeViewItemTasks.Items.Clear();

				var tasks = _dataSource.GetTasks(_connectionString);
				foreach (DbModels.Task task in tasks)
				{
					TreeViewItem itemTask = new TreeViewItem();
					itemTask.Header = task.Name;
					itemTask.Tag = task;
					treeViewItemTasks.Items.Add(itemTask);
				}
				propertyGrid.SelectedObject = new object();
			}
			else if (str == "Listeners")
			{
				treeViewItemListeners.Items.Clear();

				var listeners = _dataSource.GetListeners(_connectionString);
				foreach (Listener listener in listeners)
				{
					TreeViewItem itemListener = new TreeViewItem();
					itemListener.Header = listener.Name;
					itemListener.Tag = listener;
					treeViewItemListeners.Items.Add(itemListener);
				}
				propertyGrid.SelectedObject = new object();
			}
			else if (str == "Workflows")
			{
				treeViewItemWorkflowTypes.Items.Clear();

				var workflows = _dataSource.GetWorkflows(_connectionString);
				foreach (WorkflowType workflow in workflows)
				{
					TreeViewItem itemWorkflowType = new TreeViewItem();
					itemWorkflowType.Header = workflow.Name;
					itemWorkflowType.Tag = workflow;
					treeViewItemWorkflowTypes.Items.Add(itemWorkflowType);
				}
				propertyGrid.SelectedObject = new object();
			}
			else if (str == "Transformers")
			{
				treeViewItemTransformers.Items.Clear();

				var transformers = _dataSource.GetTransformers(_connectionString);
				foreach (var transformer in transformers)
				{
					TreeViewItem itemTransformer = new TreeViewItem();
					// Transformers are labeled by their ID, not by a name.
					itemTransformer.Header = transformer.ID;
					itemTransformer.Tag = transformer;
					treeViewItemTransformers.Items.Add(itemTransformer);
				}
				propertyGrid.SelectedObject = new object();
			}
			else if (str == "Active messages")
			{
				treeViewItemTracking_ActiveMessages.Items.Clear();

				var activemessages = _dataSource.GetActiveMessages(_connectionString);
				foreach (ActiveMessage activemessage in activemessages)
				{
					TreeViewItem itemActiveMessage = new TreeViewItem();
					// Tracking entries for messages are labeled by message id.
					itemActiveMessage.Header = activemessage.idMessage;
					itemActiveMessage.Tag = activemessage;
					treeViewItemTracking_ActiveMessages.Items.Add(itemActiveMessage);
				}
				propertyGrid.SelectedObject = new object();
			}
			else if (str == "Orphaned messages")
			{
				treeViewItemTracking_OrphanMessages.Items.Clear();
				tabListView.IsEnabled = false;
				tabDesignView.IsEnabled = false;
				tabProperties.IsEnabled = false;
				btnUpdate.IsEnabled = false;

				var orphans = _dataSource.GetOrphans(_connectionString);
				foreach (OrphanedMessage orphan in orphans)
				{
					TreeViewItem itemOrphanMessage = new TreeViewItem();
					itemOrphanMessage.Header = orphan.idMessage;
					itemOrphanMessage.Tag = orphan;
					treeViewItemTracking_OrphanMessages.Items.Add(itemOrphanMessage);
				}
				propertyGrid.SelectedObject = new object();
			}
			else if (str == "Active workflow steps")
			{
				treeViewItemTracking_ActiveWF.Items.Clear();

				var activeWorkflows = _dataSource.GetActiveWorkflows(_connectionString);
				foreach (ActiveWorkflow activeWorkflow in activeWorkflows)
				{
					TreeViewItem itemActiveWorkflow = new TreeViewItem();
					// Workflow tracking entries, both active and orphaned, are labeled by workflow
					// id and tagged with ActiveWorkflow objects.
					itemActiveWorkflow.Header = activeWorkflow.idWorkflow;
					itemActiveWorkflow.Tag = activeWorkflow;
					treeViewItemTracking_ActiveWF.Items.Add(itemActiveWorkflow);
				}
				propertyGrid.SelectedObject = new object();
			}
			else if (str == "Orphaned workflow steps")
			{
				treeViewItemTracking_OrphanWF.Items.Clear();

				var orphanWorkflows = _dataSource.GetOrphanWorkflows(_connectionString);
				foreach (ActiveWorkflow orphanWorkflow in orphanWorkflows)
				{
					TreeViewItem itemOrphanWorkflow = new TreeViewItem();
					itemOrphanWorkflow.Header = orphanWorkflow.idWorkflow;
					itemOrphanWorkflow.Tag = orphanWorkflow;
					treeViewItemTracking_OrphanWF.Items.Add(itemOrphanWorkflow);
				}
				propertyGrid.SelectedObject = new object();
			}
			else if (str == "Message History")
			{
				treeViewItemTracking_Message_History.Items.Clear();

				// History categories hold only ids. The id string serves as both header and Tag,
				// and the Tag branch below loads the full history when one is selected.
				var historyMessageIds = _dataSource.GetMessageIDsFromHistory(_connectionString);
				foreach (var historyMessageId in historyMessageIds)
				{
					TreeViewItem itemHistoryMessage = new TreeViewItem();
					itemHistoryMessage.Header = historyMessageId;
					itemHistoryMessage.Tag = historyMessageId;
					treeViewItemTracking_Message_History.Items.Add(itemHistoryMessage);
				}
				propertyGrid.SelectedObject = new object();
			}
			else if (str == "Workflow History")
			{
				treeViewItemTracking_WF_History.Items.Clear();

				var historyWorkflowIds = _dataSource.GetWorkflowIDsFromHistory(_connectionString);

				foreach (var historyWorkflowId in historyWorkflowIds)
				{
					TreeViewItem itemHistoryWorkflow = new TreeViewItem();
					itemHistoryWorkflow.Header = historyWorkflowId;
					itemHistoryWorkflow.Tag = historyWorkflowId;
					treeViewItemTracking_WF_History.Items.Add(itemHistoryWorkflow);
				}
				propertyGrid.SelectedObject = new object();
			}
			else if (item.Tag != null)
			{
				// A string Tag comes only from the two history categories. The parent node's XAML
				// name decides whether message history or workflow history is loaded for that id.
				if (item.Tag is string)
				{
					tabDesignView.IsEnabled = true;
					tabListView.IsEnabled = true;
					listAdvanced.Items.Clear();

					var tvPath = ((TreeViewItem)item.Parent).Name;
					if (tvPath == "treeViewItemTracking_Message_History")
					{
						var historyListView = _dataSource.GetMessageHistory(item.Tag as string, _connectionString);
						// The same history list feeds two views: a chained tree of events on the
						// design tab and one row per entry on the list tab.
						PopulateTreeView(historyListView);
						foreach (History history in historyListView)
						{
							ListViewItem listViewItem = new ListViewItem();
							listViewItem.Content = history;
							listAdvanced.Items.Add(listViewItem);
						}
					}
					if (tvPath == "treeViewItemTracking_WF_History")
					{
						var historyListView = _dataSource.GetWorkflowHistory(item.Tag as string, _connectionString);
						PopulateTreeView(historyListView);
						foreach (History history in historyListView)
						{
							ListViewItem listViewItem = new ListViewItem();
							listViewItem.Content = history;
							listAdvanced.Items.Add(listViewItem);
						}
					}
				}
				if (item.Tag is Transformer)
				{
					btnSaveTransformer.IsEnabled = true;
					propertyGrid.SelectedObject = item.Tag;
					tabProperties.IsEnabled = true;
				}
				// The status is read live from the Service Control Manager into the model before
				// it is shown. If the query throws, for example because no service with that name
				// is installed, the status falls back to the enum's zero value. btnUpdate_Click
				// compares this field with the live status, so editing it in the grid is how a
				// start or stop is requested.
				if (item.Tag.GetType().ToString() == "JalnoVel.ManagementConsole.Models.Service")
				{
					var serviceItem = item.Tag as Service;
					ServiceController sc = new ServiceController(serviceItem.Name);
					try
					{
						serviceItem.Status = sc.Status;
					}
					catch
					{
						serviceItem.Status = default(ServiceControllerStatus);
					}
					propertyGrid.SelectedObject = serviceItem;
					tabProperties.IsEnabled = true;
					btnUpdate.IsEnabled = true;
				}
				else if (item.Tag.GetType().ToString().Contains("JalnoVel.ManagementConsole.DbModels."))
				{
					propertyGrid.SelectedObject = item.Tag;
					tabProperties.IsEnabled = true;

					if (item.Tag is WorkflowType)
					{
						// The WorkflowType stores its business logic as a JToken. It is converted
						// to the engine's BusinessLogic type, which feeds both the designer task
						// list and the flow tree.
						JalnoVel.Workflow.BusinessLogic businessLogic = (item.Tag as WorkflowType).BusinessLogic.ToObject<JalnoVel.Workflow.BusinessLogic>();
						tabDesignView.IsEnabled = true;
						tabWFView.IsEnabled = true;
						PopulateWFDesignerTab(businessLogic);
						PopulateWFView(businessLogic);
					}
					if (item.Tag is JalnoVel.ManagementConsole.DbModels.Task)
					{
						btnSaveTask.IsEnabled = true;
					}

					// These tracking types also load their event history. Orphaned workflow steps
					// are ActiveWorkflow objects, so they go through the ActiveWorkflow case.
					if (item.Tag.GetType().ToString() == "JalnoVel.ManagementConsole.DbModels.ActiveMessage" ||
						item.Tag.GetType().ToString() == "JalnoVel.ManagementConsole.DbModels.ActiveWorkflow" ||
						item.Tag.GetType().ToString() == "JalnoVel.ManagementConsole.DbModels.OrphanedMessage")
					{
						tabDesignView.IsEnabled = true;
						tabListView.IsEnabled = true;
						listAdvanced.Items.Clear();

						if (item.Tag is ActiveMessage)
						{
							var activeMessage = item.Tag as ActiveMessage;
							var historyListView = _dataSource.GetMessageHistory(activeMessage.idMessage, _connectionString);
							PopulateTreeView(historyListView);
							foreach (History history in historyListView)
							{
								ListViewItem listViewItem = new ListViewItem();
								listViewItem.Content = history;
								listAdvanced.Items.Add(listViewItem);
							}
						}
						if (item.Tag is OrphanedMessage)
						{
							var activeMessage = item.Tag as OrphanedMessage;
							var historyListView = _dataSource.GetMessageHistory(activeMessage.idMessage, _connectionString);
							PopulateTreeView(historyListView);
							foreach (History history in historyListView)
							{
								ListViewItem listViewItem = new ListViewItem();
								listViewItem.Content = history;
								listAdvanced.Items.Add(listViewItem);
							}
						}
						if (item.Tag is ActiveWorkflow)
						{
							var activeWorkflow = item.Tag as ActiveWorkflow;
							var historyListView = _dataSource.GetWorkflowHistory(activeWorkflow.idWorkflow, _connectionString);
							PopulateTreeView(historyListView);
							foreach (History history in historyListView)
							{
								ListViewItem listViewItem = new ListViewItem();
								listViewItem.Content = history;
								listAdvanced.Items.Add(listViewItem);
							}
						}
					}
				}
			}
		}

		/// <summary>
		/// Builds the flow tree depth first. Each identifier in a task's Next list becomes a child
		/// node, and that task is looked up and expanded in turn. When the lookup finds no task,
		/// the null result ends that branch.
		/// </summary>
		private void PopulateWFViewRecursively(Task task, Node node, JalnoVel.Workflow.BusinessLogic bl)
		{
			if (task != null && task.Next != null)
			{
				foreach (var t in task.Next)
				{
					Node nextNode = new Node(t);
					node.ChildNodes.Add(nextNode);

					Task nextTask = FindTaskByIdentifier(bl, t);
					PopulateWFViewRecursively(nextTask, nextNode, bl);
				}


				// The OnFailure target is added as a leaf and is not expanded. It is reached only
				// for tasks whose Next list is not null.
				if (task.OnFailure != null)
				{
					Node onFailureNode = new Node(task.OnFailure);
					node.ChildNodes.Add(onFailureNode);
				}
			}
		}

		/// <summary>
		/// Case-insensitive linear search of bl.Tasks for the first task with the given identifier,
		/// returning null when none matches. bl.Start is not searched.
		/// </summary>
		private Task FindTaskByIdentifier(JalnoVel.Workflow.BusinessLogic bl, string identifier)
		{
			Task nextTask = null;
			foreach (var task in bl.Tasks)
			{
				if (task.Identifier.ToLower() == identifier.ToLower())
				{
					nextTask = task;
					break;
				}
			}

			return nextTask;
		}

		/// <summary>
		/// Draws the flow starting from the start task. The root is wrapped in a parentless dummy
		/// node so the tree's ItemsSource is a one-item list, which makes the start task the single
		/// top node. When bl or its Start is null, the tree is left unchanged.
		/// </summary>
		private void PopulateWFView(JalnoVel.Workflow.BusinessLogic bl)
		{
			if (bl != null)
			{
				if (bl.Start != null)
				{
					Node rootNode = new Node(bl.Start.Identifier);
					Task startTask = bl.Start;

					PopulateWFViewRecursively(startTask, rootNode, bl);
					Node dummyNode = new Node();
					dummyNode.ChildNodes.Add(rootNode);
					tree.ItemsSource = dummyNode.ChildNodes;
				}
			}
		}

		/// <summary>
		/// Turns a history list into one chain: the first event is the root and each later event
		/// becomes the only child of the one before it. For example, events E1, E2, E3 become E1 →
		/// E2 → E3. Each node is labeled with its event serialized to JSON.
		/// </summary>
		private void PopulateTreeView(List<History> history)
		{
			Node rootNode = null;
			Node node = null;
			foreach (var hist in history)
			{
				if (node == null)
				{
					node = new Node(JsonConvert.SerializeObject(hist.Event));
					rootNode = node;
				}
				else
				{
					Node nNode = new Node(JsonConvert.SerializeObject(hist.Event));
					node.ChildNodes.Add(nNode);
					node = nNode;
				}
			}
			// The dummy node makes the ItemsSource a one-item list holding the first event.
			Node dummyNode = new Node();
			dummyNode.ChildNodes.Add(rootNode);
			tree.ItemsSource = dummyNode.ChildNodes;
		}

		/// <summary>
		/// Applies a status change made in the property grid. Only a difference from the live
		/// status leads to action, and only the Stopped and Running values are handled; any other
		/// chosen status does nothing.
		/// </summary>
		private void btnUpdate_Click(object sender, RoutedEventArgs e)
		{
			var obj = propertyGrid.SelectedObject;
			if (obj is Service)
			{
				var service = obj as Service;
				ServiceController sc = new ServiceController(service.Name);
				if (sc.Status != service.Status)
				{
					if (service.Status == ServiceControllerStatus.Stopped)
					{
						try
						{
							sc.Stop();
							MessageBox.Show("Service stopped successfully");
						}
						catch (Exception ex)
						{
							MessageBox.Show(ex.Message);
						}
					}

					if (service.Status == ServiceControllerStatus.Running)
					{
						try
						{
							// The service receives the connection string and the application
							// domain as start arguments, in that order.
							sc.Start(new string[] { service.ConnectionString, service.ApplicationDomain });
							MessageBox.Show("Service started successfully");
						}
						catch (Exception ex)
						{
							MessageBox.Show(ex.Message);
						}
					}
				}
			}
		}

		/// <summary>
		/// Runs the installers in the named executable, resolved against the working directory,
		/// through AssemblyInstaller: install first, then commit. Exceptions are not caught here,
		/// so callers skip recording the service when the install fails.
		/// </summary>
		public static void InstallService(string ExeFilename)
		{
			AssemblyInstaller asmInstaller = new AssemblyInstaller(ExeFilename, null);
			asmInstaller.UseNewContext = true;
			asmInstaller.Install(null);
			asmInstaller.Commit(null);
		}

		/// <summary>
		/// Removes the Windows service registered under serviceName. An exception reaches
		/// Uninstall_Click, which then keeps the services file unchanged.
		/// </summary>
		public static void UninstallService(string serviceName, string exeName)
		{
			var installer = new System.ServiceProcess.ServiceInstaller();
			// The install context writes no log file, and the service is removed by name only.
			var ctx = new InstallContext();
			installer.Context = ctx;
			installer.ServiceName = serviceName;
			installer.Uninstall(null);
		}

		/// <summary>
		/// Lets the user type a new connection string. After a successful Connect, the DB config
		/// file is read and written back with only the ConnectionString replaced, so other stored
		/// fields are kept.
		/// </summary>
		private void Connect_Click(object sender, RoutedEventArgs e)
		{
			ServiceDialogWindow dlg = new ServiceDialogWindow("Enter Connection String:", string.Empty);
			var result = dlg.ShowDialog();

			if (result == true)
			{
				_connectionString = dlg.Answer;
				try
				{
					_dataSource.Connect(_connectionString);
					MessageBox.Show("Connection Successful");

					var dBConfig = JsonConvert.DeserializeObject<DBConfig>(File.ReadAllText(MainWindow.DbConfigFileName));
					dBConfig.ConnectionString = _connectionString;
					File.WriteAllText(MainWindow.DbConfigFileName, JsonConvert.SerializeObject(dBConfig));
				}
				catch (Exception ex)
				{
					MessageBox.Show(ex.Message);
				}
			}
		}

		/// <summary>
		/// Creates an application domain under the typed name. The tree is not refreshed;
		/// reselecting the category shows the new entry.
		/// </summary>
		private void NewApplicationDomain_Click(object sender, RoutedEventArgs e)
		{
			ServiceDialogWindow dlg = new ServiceDialogWindow("Enter Application Domain Name:", string.Empty);
			var result = dlg.ShowDialog();
			if (result == true)
			{
				var appDomainName = dlg.Answer;
				try
				{
					_dataSource.CreateApplicationDomain(appDomainName, _connectionString);
					MessageBox.Show("Application domain created successfully");
				}
				catch (Exception ex)
				{
					MessageBox.Show(ex.Message);
				}
			}
		}

		/// <summary>
		/// The message type is created under the application domain chosen in the dialog, which is
		/// passed to the data source by its Name.
		/// </summary>
		private void NewMessageType_Click(object sender, RoutedEventArgs e)
		{
			MessageTypeDialogWindow dlg = new MessageTypeDialogWindow(_connectionString);
			var result = dlg.ShowDialog();
			if (result == true)
			{
				var appDomain = dlg.AppDomain;
				var messageTypeName = dlg.MessageTypeName;
				try
				{
					_dataSource.CreateMessageType(appDomain.Name, messageTypeName, _connectionString);
					MessageBox.Show("Message Type created successfully");
				}
				catch (Exception ex)
				{
					MessageBox.Show(ex.Message);
				}
			}
		}

		/// <summary>
		/// Creates a publisher from the identity and secret entered in the dialog. Failures from
		/// the data source are shown as message boxes.
		/// </summary>
		private void NewPublisher_Click(object sender, RoutedEventArgs e)
		{
			IdentitySecretDialogWindow dlg = new IdentitySecretDialogWindow();
			var result = dlg.ShowDialog();
			if (result == true)
			{
				var identity = dlg.Identity;
				var secret = dlg.Secret;
				try
				{
					_dataSource.CreatePublisher(identity, secret, _connectionString);
					MessageBox.Show("Publisher created successfully");
				}
				catch (Exception ex)
				{
					MessageBox.Show(ex.Message);
				}
			}
		}

		/// <summary>
		/// Creates a subscriber from the identity and secret entered in the dialog, in the same way
		/// as NewPublisher_Click.
		/// </summary>
		private void NewSubscriber_Click(object sender, RoutedEventArgs e)
		{
			IdentitySecretDialogWindow dlg = new IdentitySecretDialogWindow();
			var result = dlg.ShowDialog();
			if (result == true)
			{
				var identity = dlg.Identity;
				var secret = dlg.Secret;
				try
				{
					_dataSource.CreateSubscriber(identity, secret, _connectionString);
					MessageBox.Show("Subscriber created successfully");
				}
				catch (Exception ex)
				{
					MessageBox.Show(ex.Message);
				}
			}
		}

		private void NewPublication_Click(object sender, RoutedEventArgs e)
		{
			PublicationDialogWindow dlg = new PublicationDialogWindow(_connectionString);
			var result = dlg.ShowDialog();
			if (result == true)
			{
				var messageType = dlg.MessageType;
				// When no task or publisher is chosen, a new empty model stands in, so the id
				// passed is that model's default value. The message type has no such fallback.
				var task = dlg.Task == null ? new JalnoVel.ManagementConsole.DbModels.Task() : dlg.Task;
				var publisher = dlg.Publisher == null ? new JalnoVel.ManagementConsole.DbModels.Publisher() : dlg.Publisher;
				try
				{
					_dataSource.CreatePublication(task.idTask, messageType.idMessageType, publisher.idPublisher, _connectionString);
					MessageBox.Show("Publication created successfully");
				}
				catch (Exception ex)
				{
					MessageBox.Show(ex.Message);
				}
			}
		}

		private void NewSubscription_Click(object sender, RoutedEventArgs e)
		{
			SubscriptionDialogWindow dlg = new SubscriptionDialogWindow(_connectionString);
			var result = dlg.ShowDialog();
			if (result == true)
			{
				var messageType = dlg.MessageType;
				// The same fallbacks apply to the task and subscriber. An empty condition
				// expression becomes null, so no condition is stored.
				var task = dlg.Task == null ? new JalnoVel.ManagementConsole.DbModels.Task() : dlg.Task;
				var subscriber = dlg.Subscriber == null ? new JalnoVel.ManagementConsole.DbModels.Subscriber() : dlg.Subscriber;
				var conditionalExpression = string.IsNullOrEmpty(dlg.ConditionExpression) ? null : dlg.ConditionExpression;

				try
				{
					_dataSource.CreateSubscription(task.idTask, messageType.idMessageType, subscriber.idSubscriber, conditionalExpression, _connectionString);
					MessageBox.Show("Subscription created successfully");
				}
				catch (Exception ex)
				{
					MessageBox.Show(ex.Message);
				}
			}
		}

		/// <summary>
		/// Registers a task by assembly name, class name, version and properties, all taken as
		/// entered in the dialog.
		/// </summary>
		private void NewTask_Click(object sender, RoutedEventArgs e)
		{
			TaskDialogWindow dlg = new TaskDialogWindow();
			var result = dlg.ShowDialog();
			if (result == true)
			{
				var asmName = dlg.AssemblyName;
				var className = dlg.ClassName;
				var asmVersion = dlg.AssemblyVersion;
				var asmProp = dlg.TaskProperties;
				try
				{
					_dataSource.CreateTask(asmName, className, asmVersion, asmProp, _connectionString);

					MessageBox.Show("Task created successfully");
				}
				catch (Exception ex)
				{
					MessageBox.Show(ex.Message);
				}
			}
		}

		/// <summary>
		/// Creates a listener that links the chosen task to the chosen message type by their ids.
		/// </summary>
		private void NewListenerTask_Click(object sender, RoutedEventArgs e)
		{
			ListenerDialogWindow dlg = new ListenerDialogWindow(_connectionString);
			var result = dlg.ShowDialog();
			if (result == true)
			{
				var messageType = dlg.MessageType;
				var task = dlg.Task;
				try
				{
					_dataSource.CreateListener(task.idTask, messageType.idMessageType, _connectionString);
					MessageBox.Show("Listener created successfully");
				}
				catch (Exception ex)
				{
					MessageBox.Show(ex.Message);
				}
			}
		}

		/// <summary>
		/// Creates a workflow type. It builds the business logic from the dialog's JSON, or starts
		/// empty, makes sure a start task exists, and serializes it again. The application domain
		/// and name are checked only after that, so invalid JSON is reported before missing fields.
		/// </summary>
		private void NewWorkflow_Click(object sender, RoutedEventArgs e)
		{
			WFDialogWindow dlg = new WFDialogWindow(_connectionString);
			var result = dlg.ShowDialog();
			if (result == true)
			{
				var appDomain = dlg.AppDomain;
				var name = dlg.WFTypeName;
				var bl = dlg.BL;

				try
				{
					JalnoVel.Workflow.BusinessLogic businessLogic = null;
					if (string.IsNullOrEmpty(bl))
					{
						businessLogic = new JalnoVel.Workflow.BusinessLogic();
					}
					else
					{
						businessLogic = JsonConvert.DeserializeObject<JalnoVel.Workflow.BusinessLogic>(bl);
					}

					if (businessLogic.Start == null)
					{
						businessLogic.Start = new Task();
					}

					// A missing start identifier defaults to "FirstTask". For example, empty JSON
					// ends with a start task named FirstTask.
					if (string.IsNullOrEmpty(businessLogic.Start.Identifier))
					{
						businessLogic.Start.Identifier = "FirstTask";
					}

					// A zero start TaskID is replaced with a fixed default value.
					if (businessLogic.Start.TaskID == 0)
					{
						businessLogic.Start.TaskID = 41;
					}

					bl = JsonConvert.SerializeObject(businessLogic);

					if (appDomain == null)
					{
						throw new Exception("Application domain needs to be selected");
					}
					if (string.IsNullOrEmpty(name))
					{
						throw new Exception("Workflow Type name needs to be set");
					}

					_dataSource.CreateWorkflow(name, appDomain.Name, bl, _connectionString);
					MessageBox.Show("Workflow created successfully");
				}
				catch (Exception ex)
				{
					MessageBox.Show(ex.Message);
				}
			}
		}

		/// <summary>
		/// Deletes the record behind the selected node by its id. Each check compares the exact
		/// full type name, and success or failure is shown in a message box. The tree is not
		/// refreshed afterwards.
		/// </summary>
		private void Remove_Click(object sender, RoutedEventArgs e)
		{
			TreeViewItem item = (TreeViewItem)treeView.SelectedItem;
			// A menu command with no node selected does nothing.
			if (item == null)
				return;
			string str = item.Header.ToString();

			if (item.Tag != null)
			{
				if (item.Tag.GetType().ToString() == "JalnoVel.ManagementConsole.DbModels.ApplicationDomain")
				{
					ApplicationDomain appDomain = item.Tag as ApplicationDomain;
					try
					{
						_dataSource.RemoveApplicationDomain(appDomain.idApplicationDomain, _connectionString);
						MessageBox.Show("Application Domain removed successfully");
					}
					catch (Exception ex)
					{
						MessageBox.Show(ex.Message);
					}
				}
				if (item.Tag.GetType().ToString() == "JalnoVel.ManagementConsole.DbModels.Listener")
				{
					Listener listener = item.Tag as Listener;
					try
					{
						_dataSource.RemoveListener(listener.idListener, _connectionString);
						MessageBox.Show("Listener removed successfully");
					}
					catch (Exception ex)
					{
						MessageBox.Show(ex.Message);
					}
				}
				if (item.Tag.GetType().ToString() == "JalnoVel.ManagementConsole.DbModels.MessageType")
				{
					MessageType messageType = item.Tag as MessageType;
					try
					{
						_dataSource.RemoveMessageType(messageType.idMessageType, _connectionString);
						MessageBox.Show("Message Type removed successfully");
					}
					catch (Exception ex)
					{
						MessageBox.Show(ex.Message);
					}
				}
				if (item.Tag.GetType().ToString() == "JalnoVel.ManagementConsole.DbModels.Publication")
				{
					Publication publication = item.Tag as Publication;
					try
					{
						_dataSource.RemovePublication(publication.idPublication, _connectionString);
						MessageBox.Show("Publication removed successfully");
					}
					catch (Exception ex)
					{
						MessageBox.Show(ex.Message);
					}
				}
				if (item.Tag.GetType().ToString() == "JalnoVel.ManagementConsole.DbModels.Publisher")
				{
					JalnoVel.ManagementConsole.DbModels.Publisher publisher = item.Tag as JalnoVel.ManagementConsole.DbModels.Publisher;
					try
					{
						_dataSource.RemovePublisher(publisher.idPublisher, _connectionString);
						MessageBox.Show("Publisher removed successfully");
					}
					catch (Exception ex)
					{
						MessageBox.Show(ex.Message);
					}
				}
				if (item.Tag.GetType().ToString() == "JalnoVel.ManagementConsole.DbModels.Subscriber")
				{
					JalnoVel.ManagementConsole.DbModels.Subscriber subscriber = item.Tag as JalnoVel.ManagementConsole.DbModels.Subscriber;
					try
					{
						_dataSource.RemoveSubscriber(subscriber.idSubscriber, _connectionString);
						MessageBox.Show("Subscriber removed successfully");
					}
					catch (Exception ex)
					{
						MessageBox.Show(ex.Message);
					}
				}
				if (item.Tag.GetType().ToString() == "JalnoVel.ManagementConsole.DbModels.Subscription")
				{
					Subscription subscription = item.Tag as Subscription;
					try
					{
						_dataSource.RemoveSubscription(subscription.idSubscription, _connectionString);
						MessageBox.Show("Subscription removed successfully");
					}
					catch (Exception ex)
					{
						MessageBox.Show(ex.Message);
					}
				}
				if (item.Tag.GetType().ToString() == "JalnoVel.ManagementConsole.DbModels.Task")
				{
					JalnoVel.ManagementConsole.DbModels.Task task = item.Tag as JalnoVel.ManagementConsole.DbModels.Task;
					try
					{
						_dataSource.RemoveTask(task.idTask, _connectionString);
						MessageBox.Show("Task removed successfully");
					}
					catch (Exception ex)
					{
						MessageBox.Show(ex.Message);
					}
				}
				if (item.Tag.GetType().ToString() == "JalnoVel.ManagementConsole.DbModels.WorkflowType")
				{
					WorkflowType workflow = item.Tag as WorkflowType;
					try
					{
						_dataSource.RemoveWF(workflow.idWorkflowType, _connectionString);
						MessageBox.Show("Workflow removed successfully");
					}
					catch (Exception ex)
					{
						MessageBox.Show(ex.Message);
					}
				}
				// Transformers are matched with "is" rather than by type name, and they are
				// removed by their ID.
				if (item.Tag is Transformer)
				{
					Transformer transformer = item.Tag as Transformer;
					try
					{
						_dataSource.RemoveTransformer(transformer.ID, _connectionString);
						MessageBox.Show("Transformer removed successfully");
					}
					catch (Exception ex)
					{
						MessageBox.Show(ex.Message);
					}
				}
			}
		}

		/// <summary>
		/// Marks the selected active message as orphaned, using its UniqueID. Other node types are
		/// ignored.
		/// </summary>
		private void SetOrphan_Click(object sender, RoutedEventArgs e)
		{
			TreeViewItem item = (TreeViewItem)treeView.SelectedItem;
			// A menu command with no node selected does nothing.
			if (item == null)
				return;
			string str = item.Header.ToString();
			if (item.Tag != null && item.Tag.GetType().ToString() == "JalnoVel.ManagementConsole.DbModels.ActiveMessage")
			{
				ActiveMessage activemessage = item.Tag as ActiveMessage;
				try
				{
					_dataSource.SetMessageOrphan(activemessage.UniqueID, _connectionString);
					MessageBox.Show("Message successfully orpahned");
				}
				catch (Exception ex)
				{
					MessageBox.Show(ex.Message);
				}
			}
		}

		/// <summary>
		/// Restarts the selected active workflow. The dialog opens with the current body serialized
		/// to JSON, and the user either keeps it or supplies a replacement.
		/// </summary>
		private void RestartWorkflow_Click(object sender, RoutedEventArgs e)
		{
			TreeViewItem activeWorkflowItem = (TreeViewItem)treeView.SelectedItem;
			string token = activeWorkflowItem.Header.ToString();
			if (activeWorkflowItem.Tag != null && activeWorkflowItem.Tag.GetType().ToString() == "JalnoVel.ManagementConsole.DbModels.ActiveWorkflow")
			{
				ActiveWorkflow activeWorkflow = (ActiveWorkflow)activeWorkflowItem.Tag;
				var workflowBL = JsonConvert.SerializeObject(activeWorkflow.Body);
				RestartWFDialogWindow dlg = new RestartWFDialogWindow(workflowBL);
				var result = dlg.ShowDialog();

				if (result == true)
				{
					// When the user chooses not to keep the old body, the JSON edited in the
					// dialog replaces it. The text is passed on without being parsed here.
					if (dlg.UseOld == false)
					{
						workflowBL = dlg.JSONBody;
					}

					try
					{
						_dataSource.RestartWorkflow(activeWorkflow.UniqueID, workflowBL, _connectionString);
						MessageBox.Show("Workflow re-started successfully");
					}
					catch (Exception ex)
					{
						MessageBox.Show(ex.Message);
					}
				}
			}
		}

		/// <summary>
		/// Fills the workflow designer tab. The engine BusinessLogic is wrapped in the Models view
		/// type, and its parts are placed in the Tags of the fixed designer nodes so that selecting
		/// a node shows that part in the design grid. The task children are rebuilt on every call.
		/// </summary>
		private void PopulateWFDesignerTab(JalnoVel.Workflow.BusinessLogic bl)
		{

			JalnoVel.Workflow.Models.BusinessLogic businessLogic = new JalnoVel.Workflow.Models.BusinessLogic(bl);

			tviStart.Tag = businessLogic.Start;

			tviOnFailure.Tag = businessLogic.OnFailure;

			tviTaskretries.Tag = businessLogic.TaskRetries;

			tviTasks.Tag = businessLogic.Tasks;
			tviTasks.Items.Clear();
			if (businessLogic.Tasks != null)
			{
				foreach (var task in businessLogic.Tasks)
				{
					TreeViewItem item = new TreeViewItem();
					item.Header = task.Identifier;
					item.Tag = task;
					tviTasks.Items.Add(item);
				}
			}
		}

		/// <summary>
		/// Shows the selected designer node's Tag in the design property grid. A node without a Tag
		/// leaves the previous object on display.
		/// </summary>
		private void treeViewWF_SelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
		{
			TreeViewItem item = (TreeViewItem)((TreeView)sender).SelectedItem;
			string str = item.Header.ToString();

			if (item.Tag != null)
			{
				propertyGridDesign.SelectedObject = item.Tag;
			}
		}

		/// <summary>
		/// Adds a task to the workflow type selected in the main tree. This happens only when a
		/// WorkflowType node is selected and the task dialog is accepted.
		/// </summary>
		private void NewWFTask_Click(object sender, RoutedEventArgs e)
		{
			var selectedItem = treeView.SelectedItem;
			if (selectedItem != null)
			{
				if (selectedItem is TreeViewItem)
				{
					TreeViewItem selectedTreeViewItem = selectedItem as TreeViewItem;
					if (selectedTreeViewItem.Tag != null)
					{
						if (selectedTreeViewItem.Tag is WorkflowType)
						{
							WFTaskDialogWindow wfTaskDialogWindow = new WFTaskDialogWindow(_connectionString);
							var result = wfTaskDialogWindow.ShowDialog();
							if (result == true)
							{
								var wfTypeObj = selectedTreeViewItem.Tag as WorkflowType;

								JalnoVel.Workflow.BusinessLogic businessLogic = wfTypeObj.BusinessLogic.ToObject<JalnoVel.Workflow.BusinessLogic>();
								if (businessLogic.Tasks == null)
								{
									businessLogic.Tasks = new List<Task>();
								}

								int retry = -1;

								try
								{
									// The identifier must not be empty and must differ, ignoring
									// case, from the start task and from every existing task. For
									// example, "taskA" is rejected when "TaskA" already exists.
									if (string.IsNullOrEmpty(wfTaskDialogWindow.Identifier))
									{
										throw new Exception("The task identfier cannot be NULL or empty");
									}

									if (businessLogic.Start != null)
									{
										if (businessLogic.Start.Identifier != null)
										{
											if (businessLogic.Start.Identifier.ToLower() == wfTaskDialogWindow.Identifier.ToLower())
											{
												throw new Exception("The task identifier has to be unique for a workflow");
											}
										}
									}

									if (businessLogic.Tasks != null)
									{
										foreach (var task in businessLogic.Tasks)
										{
											if (task.Identifier.ToLower() == wfTaskDialogWindow.Identifier.ToLower())
											{
												throw new Exception("The task identifier has to be unique for a workflow");
											}
										}
									}


									Task newTask = new Task();
									newTask.Identifier = wfTaskDialogWindow.Identifier;
									newTask.IncommingTaskID = wfTaskDialogWindow.IncomingTask == null ? 0 : wfTaskDialogWindow.IncomingTask.idTask;
									// JObject.Parse throws on text that is not a JSON object. The
									// catch block shows the error and nothing is saved.
									newTask.IncommingTaskProperties = string.IsNullOrEmpty(wfTaskDialogWindow.IncomingTaskProperties) ? null : JObject.Parse(wfTaskDialogWindow.IncomingTaskProperties);
									// Next is split on commas with no trimming. "B,C" gives ["B",
									// "C"], but "B, C" gives ["B", " C"], whose second entry would
									// not match a task named C.
									newTask.Next = string.IsNullOrEmpty(wfTaskDialogWindow.Next) ? null : wfTaskDialogWindow.Next.Split(',').ToList();
									newTask.OnFailure = string.IsNullOrEmpty(wfTaskDialogWindow.OnFailure) ? null : wfTaskDialogWindow.OnFailure;
									newTask.RunCondition = string.IsNullOrEmpty(wfTaskDialogWindow.RunCondition) ? null : JObject.Parse(wfTaskDialogWindow.RunCondition);
									newTask.TaskID = wfTaskDialogWindow.Task.idTask;
									newTask.TaskProperties = string.IsNullOrEmpty(wfTaskDialogWindow.Properties) ? null : JObject.Parse(wfTaskDialogWindow.Properties);
									// Empty or non-numeric retry text becomes -1. For example, "3"
									// gives 3 and "x" gives -1.
									newTask.TaskRetries = string.IsNullOrEmpty(wfTaskDialogWindow.Retry) ? -1 : !int.TryParse(wfTaskDialogWindow.Retry, out retry) ? -1 : retry;

									businessLogic.Tasks.Add(newTask);

									// The whole business logic, with the new task appended, is
									// written back in one update and kept on the selected item, so
									// a later edit starts from it.
									_dataSource.UpdateWorkflowType(wfTypeObj.idWorkflowType, JsonConvert.SerializeObject(businessLogic), _connectionString);
									// The updated logic is also stored back on the selected
									// WorkflowType, so later edits and reselection start from it.
									wfTypeObj.BusinessLogic = JToken.FromObject(businessLogic);
									MessageBox.Show("Task added successfully to Workflow");
								}
								catch (Exception ex)
								{
									MessageBox.Show(ex.Message);
								}
							}
						}
					}
				}
			}
		}

		/// <summary>
		/// Saves a task edited in the design grid into the selected workflow type. The task is
		/// found by identifier, ignoring case, first against the start task and then the task list;
		/// its fields are copied over; and the whole logic is written back and cached on the Tag.
		/// If no identifier matches, the unchanged logic is still written.
		/// </summary>
		private void btnSave_Click(object sender, RoutedEventArgs e)
		{
			var obj = propertyGridDesign.SelectedObject;
			if (obj != null)
			{
				if (obj is JalnoVel.Workflow.Models.Task)
				{
					JalnoVel.Workflow.Models.Task task = obj as JalnoVel.Workflow.Models.Task;

					var selectedItem = treeView.SelectedItem;
					if (selectedItem != null)
					{
						if (selectedItem is TreeViewItem)
						{
							TreeViewItem selectedTreeViewItem = selectedItem as TreeViewItem;
							if (selectedTreeViewItem.Tag != null)
							{
								if (selectedTreeViewItem.Tag is WorkflowType)
								{
									try
									{
										var workflowType = selectedTreeViewItem.Tag as WorkflowType;
										JalnoVel.Workflow.BusinessLogic businessLogic = workflowType.BusinessLogic.ToObject<JalnoVel.Workflow.BusinessLogic>();

										if (businessLogic.Start != null && businessLogic.Start.Identifier.ToLower() == task.Identifier.ToLower())
										{
											ApplyTaskChanges(task, businessLogic.Start);
										}
										else if (businessLogic.Tasks != null)
										{
											foreach (var t in businessLogic.Tasks)
											{
												if (t.Identifier.ToLower() == task.Identifier.ToLower())
												{
													ApplyTaskChanges(task, t);
													break;
												}
											}
										}

										_dataSource.UpdateWorkflowType(workflowType.idWorkflowType, JsonConvert.SerializeObject(businessLogic), _connectionString);
										workflowType.BusinessLogic = JToken.FromObject(businessLogic);
										MessageBox.Show("Task updated successfully");
									}
									catch (Exception ex)
									{
										MessageBox.Show(ex.Message);
									}
								}
							}
						}
					}
				}
			}
		}

		/// <summary>
		/// Copies every editable field except Identifier, so the identifier stays the key for
		/// finding the task. The three JSON text fields are parsed, and empty text becomes null. A
		/// parse failure throws part way through, and the caller then skips saving.
		/// </summary>
		private void ApplyTaskChanges(JalnoVel.Workflow.Models.Task source, Task target)
		{
			target.IncommingTaskID = source.IncommingTaskID;
			target.IncommingTaskProperties = string.IsNullOrEmpty(source.IncommingTaskProperties) ? null : JObject.Parse(source.IncommingTaskProperties);
			target.Next = source.Next;
			target.OnFailure = source.OnFailure;
			target.RunCondition = string.IsNullOrEmpty(source.RunCondition) ? null : JObject.Parse(source.RunCondition);
			target.TaskID = source.TaskID;
			target.TaskProperties = string.IsNullOrEmpty(source.TaskProperties) ? null : JObject.Parse(source.TaskProperties);
			target.TaskRetries = source.TaskRetries;
		}

		/// <summary>
		/// Removes the task selected in the design grid from the selected workflow type. The start
		/// task cannot be removed. The first task with a matching identifier, ignoring case, is
		/// dropped, references to it in Next lists are pruned, and the logic is saved and cached.
		/// </summary>
		private void RemoveTask_Click(object sender, RoutedEventArgs e)
		{
			var obj = propertyGridDesign.SelectedObject;
			if (obj != null)
			{
				if (obj is JalnoVel.Workflow.Models.Task)
				{
					JalnoVel.Workflow.Models.Task task = obj as JalnoVel.Workflow.Models.Task;

					var selectedItem = treeView.SelectedItem;
					if (selectedItem != null)
					{
						if (selectedItem is TreeViewItem)
						{
							TreeViewItem selectedTreeViewItem = selectedItem as TreeViewItem;
							if (selectedTreeViewItem.Tag != null)
							{
								if (selectedTreeViewItem.Tag is WorkflowType)
								{
									try
									{
										var workflowType = selectedTreeViewItem.Tag as WorkflowType;
										JalnoVel.Workflow.BusinessLogic businessLogic = workflowType.BusinessLogic.ToObject<JalnoVel.Workflow.BusinessLogic>();
										// Dont remove start task
										if (businessLogic.Start != null)
										{
											if (businessLogic.Start.Identifier.ToLower() == task.Identifier.ToLower())
											{
												throw new Exception("Cannot remove Start Task. Remove the workflow and create from scratch.");
											}
										}

										if (businessLogic.Tasks != null)
										{
											foreach (var t in businessLogic.Tasks)
											{
												if (t.Identifier.ToLower() == task.Identifier.ToLower())
												{
													businessLogic.Tasks.Remove(t);
													// Stopping right after Remove is needed because
													// changing the list while enumerating it would throw
													// on the next step.
													break;
												}
											}
										}

										RemoveTaskFromNextList(businessLogic, task.Identifier);

										_dataSource.UpdateWorkflowType(workflowType.idWorkflowType, JsonConvert.SerializeObject(businessLogic), _connectionString);
										workflowType.BusinessLogic = JToken.FromObject(businessLogic);
										MessageBox.Show("Task Removed successfully");
									}
									catch (Exception ex)
									{
										MessageBox.Show(ex.Message);
									}
								}
							}
						}
					}
				}
			}
		}

		/// <summary>
		/// Scans bl.Tasks only and removes the identifier from each Next list. The match is exact
		/// and case-sensitive, and List.Remove drops only the first occurrence in each list.
		/// </summary>
		private void RemoveTaskFromNextList(JalnoVel.Workflow.BusinessLogic bl, string identifier)
		{
			if (bl.Tasks != null)
			{
				foreach (var task in bl.Tasks)
				{
					if (task.Next != null)
					{
						if (task.Next.Contains(identifier))
						{
							task.Next.Remove(identifier);
						}
					}
				}
			}
		}

		/// <summary>
		/// Loads a DLL from the typed path, which defaults to this executable's folder. It
		/// registers one task for every type that implements any of the listed task interfaces,
		/// with no properties, and then reports the registered types.
		/// </summary>
		private void UploadTask_Click(object sender, RoutedEventArgs e)
		{
			ServiceDialogWindow dlg = new ServiceDialogWindow("Enter the full path of the DLL:", Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location));

			var result = dlg.ShowDialog();
			if (result == true)
			{
				string asmPath = dlg.Answer;
				try
				{
					var asm = Assembly.LoadFrom(asmPath);
					Type[] types = asm.GetTypes();
					string tasks = string.Empty;
					if (types != null)
					{
						foreach (Type type in types)
						{
							// GetInterfaces includes interfaces inherited from base types, so
							// subclasses of a task also qualify.
							if (type.GetInterfaces().Contains(typeof(JalnoVel.Core.IErrorHandlerTask)) ||
								type.GetInterfaces().Contains(typeof(JalnoVel.Core.IErrorNotificationTask)) ||
								type.GetInterfaces().Contains(typeof(JalnoVel.Core.IIncommingTask)) ||
								type.GetInterfaces().Contains(typeof(JalnoVel.Core.IOutgoingTask)) ||
								type.GetInterfaces().Contains(typeof(JalnoVel.Core.IPublisherTask)) ||
								type.GetInterfaces().Contains(typeof(JalnoVel.Core.ISubscriberTask)) ||
								type.GetInterfaces().Contains(typeof(JalnoVel.Core.IWorkflowTask))
								|| type.GetInterfaces().Contains(typeof(JalnoVel.Core.IWorkflowSplitterTask))
								)
							{
								string asmName = type.Assembly.GetName().Name;
								string className = type.FullName;
								string asmVersion = type.Assembly.GetName().Version.ToString();

								// Each task is created as soon as its type is found. If a later
								// CreateTask throws, the ones already created remain, and the
								// catch block shows only the error, not the list.
								_dataSource.CreateTask(asmName, className, asmVersion, null, _connectionString);
								tasks += asmName + "," + className + "," + asmVersion + Environment.NewLine;
							}
						}
					}

					MessageBox.Show("The following tasks were created :" + Environment.NewLine + tasks);
				}
				catch (Exception ex)
				{
					MessageBox.Show(ex.Message);
				}
			}
		}

		/// <summary>
		/// Saves the TaskProperties edited in the property grid for the selected task, looked up by
		/// its id.
		/// </summary>
		private void btnSaveTask_Click(object sender, RoutedEventArgs e)
		{
			var obj = propertyGrid.SelectedObject;
			if (obj != null)
			{
				if (obj is JalnoVel.ManagementConsole.DbModels.Task)
				{
					JalnoVel.ManagementConsole.DbModels.Task task = obj as JalnoVel.ManagementConsole.DbModels.Task;

					try
					{
						_dataSource.UpdateTaskProperties(task.idTask, task.TaskProperties, _connectionString);
						MessageBox.Show("Updated task properties");
					}
					catch (Exception ex)
					{
						MessageBox.Show(ex.Message);
					}
				}
			}
		}

		/// <summary>
		/// Saves the TransformerJson edited in the property grid for the selected transformer,
		/// looked up by its ID.
		/// </summary>
		private void btnSaveTransformer_Click(object sender, RoutedEventArgs e)
		{
			var obj = propertyGrid.SelectedObject;
			if (obj != null)
			{
				if (obj is JalnoVel.ManagementConsole.DbModels.Transformer)
				{
					JalnoVel.ManagementConsole.DbModels.Transformer transformer = obj as JalnoVel.ManagementConsole.DbModels.Transformer;

					try
					{
						_dataSource.UpdateTransformer(transformer.ID, transformer.TransformerJson, _connectionString);
						MessageBox.Show("Updated transformer");
					}
					catch (Exception ex)
					{
						MessageBox.Show(ex.Message);
					}
				}
			}
		}

		private void NewT_Click(object sender, RoutedEventArgs e)
		{
			// The dialog opens with a sample transformer JSON filled in. Whatever text is accepted
			// is passed to CreateTransformer unchanged.
			ServiceDialogWindow dlg = new ServiceDialogWindow("Enter the Transformer JSON", "{ \"#\": [ \"#copy($)\" ]}");
			var result = dlg.ShowDialog();
			if (result == true)
			{
				try
				{
					_dataSource.CreateTransformer(dlg.Answer, _connectionString);
					MessageBox.Show("Transformer created successfully");
				}
				catch (Exception ex)
				{
					MessageBox.Show(ex.Message);
				}
			}
		}
	}
}
