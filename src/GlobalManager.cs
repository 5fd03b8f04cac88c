/*
 * Holds the client and server update folders next to the executing assembly and the remote update
 * URLs, all reached through one shared instance. Creating the instance makes each folder and its
 * temp subfolder. GetLocalPath and GetUpdatesUrl choose the folder and URL for an UpdateTarget.
 */
using System.IO;
using System.Reflection;
using System.Configuration;

namespace LanteZo
{
	/// <summary>
	/// Хранит локальные папки и адреса обновлений
	/// </summary>
	public class GlobalManager
	{
		private static GlobalManager instance;

		/// <summary>
		/// Both folder paths end with a backslash, so callers append file names directly.
		/// </summary>
		private string clientUpdatesFolder = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + "\\Updates\\Client\\";
		private string serverUpdatesFolder = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + "\\Updates\\Server\\";

		private const string serverUpdatesUrl = "http://update.example/MonSELLEROServer/";
		private const string clientUpdatesUrl = "http://update.example/MonSELLEROClient/";

		public string ClientUpdatesFolder
		{
			get{ return clientUpdatesFolder; }
		}
		public string ServerUpdatesFolder
		{
			get { return serverUpdatesFolder; }
		}
		public string ServerUpdatesUrl
		{
			// Reads the app setting on every access and uses the built-in address only when the
			// key is absent.
			get { return ConfigurationManager.AppSettings["ServerUpdatesUrl"] ?? serverUpdatesUrl; }
		}
		public string ClientUpdatesUrl
		{
			get { return ConfigurationManager.AppSettings["ClientUpdatesUrl"] ?? clientUpdatesUrl; }
		}
		public static GlobalManager GetInstance()
		{
            if (instance == null)
            {
                instance = new GlobalManager();
            }
			return instance;
		}

		/// <summary>
		/// Runs on the first GetInstance call and creates any missing folder. UpdatesChecker stages
		/// downloaded package info files in the temp subfolders.
		/// </summary>
		protected GlobalManager()
		{
			if (Directory.Exists(clientUpdatesFolder) == false) 
			{
				Directory.CreateDirectory(clientUpdatesFolder);
			}
			if (Directory.Exists(clientUpdatesFolder + "temp") == false) 
			{
				Directory.CreateDirectory(clientUpdatesFolder + "temp");
			}
			if (Directory.Exists(serverUpdatesFolder) == false) 
			{
				Directory.CreateDirectory(serverUpdatesFolder);
			}
			if (Directory.Exists(serverUpdatesFolder + "temp") == false) 
			{
				Directory.CreateDirectory(serverUpdatesFolder + "temp");
			}
		}

		public string GetLocalPath(UpdateTarget _target)
		{
			// Any target other than Server maps to the client folder.
			if (_target == UpdateTarget.Server)
			{
				return ServerUpdatesFolder;
			}
			else
			{
				return ClientUpdatesFolder;
			}
		}
		public string GetUpdatesUrl(UpdateTarget _target)
		{
			if (_target == UpdateTarget.Server)
			{
				return ServerUpdatesUrl;
			}
			else
			{
				return ClientUpdatesUrl;
			}
		}
	}
}
