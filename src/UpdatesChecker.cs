/*
 * On a timer, downloads update packages from their URLs into the local update folders, first for
 * the server and then for the client. Each pass fetches the package info file into a temp folder
 * and asks UpdateManager whether it is newer than the local one. If so, it downloads every listed
 * file into the target folder, and only then moves the info file into place. A pass that ends with
 * a download error or a package that won't load deletes the whole target folder.
 */
using System;
using System.Xml.Serialization;
using System.IO;
using System.Timers;
using System.Net;

namespace LanteZo
{
	public class UpdatesChecker
	{
		private System.Timers.Timer mainTimer;
		
		public UpdatesChecker()
		{
			mainTimer = new System.Timers.Timer();
			// 3,600,000 - 60,000 ms is 59 minutes, a different cycle from ServerUpdater's 62
			// minutes; ServerUpdater reads the server folder filled here.
			mainTimer.Interval = 3600000 - 60000;
			mainTimer.Elapsed+= new ElapsedEventHandler(mainTimer_Elapsed);
			GC.KeepAlive(mainTimer);
		}

		public void Start()
		{
			mainTimer.Start();
		}
		public void Stop()
		{
			mainTimer.Stop();
		}
		private void mainTimer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
		{
			Debug.GetInstance().AddMessage("UpdatesChecker: timer elapsed.");
			CheckAndDownloadUpdate(UpdateTarget.Server);
			CheckAndDownloadUpdate(UpdateTarget.Client);
		}

		private void CheckAndDownloadUpdate(UpdateTarget _target)
		{
			Debug.GetInstance().AddMessage("UpdatesChecker.CheckAndDownloadUpdate: executed, target=" + _target.ToString());
			bool downloaded = false;
			string localInfoPath = GlobalManager.GetInstance().GetLocalPath(_target) + UpdatePackage.FileName;
			string localTempInfoPath = GlobalManager.GetInstance().GetLocalPath(_target) + @"temp/" + UpdatePackage.FileName;

			// CreateDirectory also recreates the target folder itself when a failed earlier pass
			// deleted it.
			if (!Directory.Exists(GlobalManager.GetInstance().GetLocalPath(_target) + "temp/")) 
			{
				Directory.CreateDirectory(GlobalManager.GetInstance().GetLocalPath(_target) + "temp/");
			}
			Debug.GetInstance().AddMessage("UpdatesChecker.CheckAndDownloadUpdate: trying to download into " + localTempInfoPath + " (from " + GlobalManager.GetInstance().GetUpdatesUrl(_target) + UpdatePackage.FileName + ")");
			WebClient client = new WebClient();
			try
			{
                client.DownloadFile(GlobalManager.GetInstance().GetUpdatesUrl(_target) + UpdatePackage.FileName, localTempInfoPath); //основной файл
				downloaded = true;
				Debug.GetInstance().AddMessage("UpdatesChecker.CheckAndDownloadUpdate: package info file downloaded.");
			}
			catch (System.Exception ex)
			{
				downloaded = false;
                Debug.GetInstance().AddMessage("UpdatesChecker.CheckAndDownloadUpdate: failed to download package info file: " + ex.ToString());
                
			}
			
			// If the info file could not be downloaded, nothing else happens on this pass and the
			// local folder is left as it is.
			if (downloaded)
			{
				// The downloaded info must name the same target being checked; for example, a
				// server package found at the client URL is ignored.
				UpdatePackage loadedTempInf = new UpdatePackage();
				loadedTempInf.LoadFromDisk(localTempInfoPath, false); // в temp загружен основной файл 
												// (в ...\Updates\Client\temp\UpdateInfo.xml)
				
				// Update local
				if (loadedTempInf.Target == _target && LanteZo.UpdateManager.CheckUpdateRequirement(loadedTempInf))
				{
					Debug.GetInstance().AddMessage("UpdatesChecker.CheckAndDownloadUpdate: need to download other files (offered version is newer)");
					bool errorHappened = false;
					// Files are downloaded straight into the live target folder, not temp. A
					// failure on one file is logged, and the rest are still tried.
					for (int j = 0; j < loadedTempInf.Files.Count; j++) 
					{
						Debug.GetInstance().AddMessage("UpdatesChecker.CheckAndDownloadUpdate: trying to download file " + loadedTempInf.Files[j].Name);
						try 
						{
							// Names that resolve outside the target folder, such as "..\x.dll",
							// are rejected and count as a failed download.
							if (!IsInsideFolder(GlobalManager.GetInstance().GetLocalPath(_target), loadedTempInf.Files[j].Name))
							{
								throw new InvalidOperationException("File name points outside of the updates folder: " + loadedTempInf.Files[j].Name);
							}
							client.DownloadFile(GlobalManager.GetInstance().GetUpdatesUrl(_target) + loadedTempInf.Files[j].Name, 
								GlobalManager.GetInstance().GetLocalPath(_target) + loadedTempInf.Files[j].Name);
							Debug.GetInstance().AddMessage("UpdatesChecker.CheckAndDownloadUpdate: file " + loadedTempInf.Files[j].Name + " downloaded.");
						}
						catch (System.Exception ex)
						{
							Debug.GetInstance().AddMessage("UpdatesChecker.CheckAndDownloadUpdate: could not download file " + loadedTempInf.Files[j].Name + ": " + ex.ToString());
							errorHappened = true;
						}
					}

					// The info file is moved in only after every file downloaded, so the local
					// version does not advance over a partial set.
					if (!errorHappened)
					{
						Debug.GetInstance().AddMessage("UpdatesChecker.CheckAndDownloadUpdate: trying to copy info xml file from temp to real dir");
						// copy local info xml file (UpdateInfo.xml) из ...\Updates\Client\temp\UpdateInfo.xml >>> ...\Updates\Client\UpdateInfo.xml
						try 
						{
							File.Copy(localTempInfoPath, localInfoPath, true);
							Debug.GetInstance().AddMessage("UpdatesChecker.CheckAndDownloadUpdate: file copied.");
						}
						catch (System.Exception ex)
						{
							Debug.GetInstance().AddMessage("UpdatesChecker.CheckAndDownloadUpdate: could not download info xml file: " + ex.ToString());
						}
					}

					// Check integrity
					UpdatePackage downloadedPackage = new UpdatePackage();
					// Reloading the folder's package checks the result. On any download error or
					// load failure, the entire target folder, temp included, is removed, so the
					// next pass has no local package and, by UpdateManager's rule, downloads
					// again.
					downloadedPackage.LoadFromDisk(GlobalManager.GetInstance().GetLocalPath(_target), true);
					if (errorHappened || !downloadedPackage.LoadedCorrectly)
					{
						try 
						{
							Debug.GetInstance().AddMessage("UpdatesChecker.CheckAndDownloadUpdate: Trying to delete folders...");
                            Directory.Delete(GlobalManager.GetInstance().GetLocalPath(_target), true);
                            Debug.GetInstance().AddMessage("UpdatesChecker.CheckAndDownloadUpdate: Folders deleted.");
						}
						catch (System.Exception ex)
						{
							Debug.GetInstance().AddMessage("UpdatesChecker.CheckAndDownloadUpdate: Cannot delete folders: " + ex.ToString());
						}
					}
				}
				else
				{
					Debug.GetInstance().AddMessage("UpdatesChecker.CheckAndDownloadUpdate: do not need to download (offered version is not newer)");
				}
			}
			client.Dispose();

			Debug.GetInstance().AddMessage("UpdatesChecker.CheckAndDownloadUpdate: completed.");
		}

		/// <summary>
		/// Same resolved-path check as in ServerUpdater: the full path must start with the folder
		/// plus a trailing separator, ignoring case.
		/// </summary>
		private static bool IsInsideFolder(string _folder, string _name)
		{
			string baseFull = Path.GetFullPath(_folder);
			if (!baseFull.EndsWith(Path.DirectorySeparatorChar.ToString()))
			{
				baseFull += Path.DirectorySeparatorChar;
			}
			string full = Path.GetFullPath(baseFull + _name);
			return full.StartsWith(baseFull, StringComparison.OrdinalIgnoreCase);
		}
	}
}
