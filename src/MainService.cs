/*
 * Service entry point: OnStart creates and starts an UpdatesChecker and then a ServerUpdater, and
 * then loads the remoting settings from the program's configuration file. OnStop stops the two
 * workers in the order they were started.
 */
using System;
using System.ServiceProcess;
using System.Runtime.Remoting;

namespace LanteZo
{
	/// <summary>
	/// Служба: запускает проверку и установку обновлений и публикует UpdaterService
	/// </summary>
	public class MainService : ServiceBase
	{
		private UpdatesChecker updatesChecker;
		private ServerUpdater serverUpdater;

		public MainService()
		{
			ServiceName = "LanteZo";
		}

		protected override void OnStart(string[] args)
		{
			Debug.GetInstance().AddMessage("MainService: starting...");
			updatesChecker = new UpdatesChecker();
			updatesChecker.Start();
			serverUpdater = new ServerUpdater();
			serverUpdater.Start();
			// The false argument turns off the security check, and the settings come from the
			// .config file of the current application domain.
			RemotingConfiguration.Configure(AppDomain.CurrentDomain.SetupInformation.ConfigurationFile, false);
			Debug.GetInstance().AddMessage("MainService: started.");
		}

		protected override void OnStop()
		{
			updatesChecker.Stop();
			serverUpdater.Stop();
			Debug.GetInstance().AddMessage("MainService: stopped.");
		}
	}
}
