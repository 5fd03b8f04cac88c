/*
 * Updates an installed Windows service, on a timer, from the server update folder that
 * UpdatesChecker fills. On each tick, UpdateManager compares the package info file in the service
 * folder with the one in the update folder. If the offered package is newer, the service is
 * stopped, leftover processes are killed, exe, dll and config files are backed up, and the package
 * files are copied over. Then either the new package info file is installed or the backup is
 * restored. The service is restarted only if it was running or starting before the update.
 */
using System;
using System.Timers;
using System.IO;
using System.Reflection;
using System.ServiceProcess;
using System.Configuration.Install;
using System.Configuration;
using System.Diagnostics;

namespace LanteZo
{
	/// <summary>
	/// Обновляет службу MonSELLEROService до последней версии
	/// </summary>
	class ServerUpdater
	{
		private System.Timers.Timer mainTimer;

		public ServerUpdater()
		{
			mainTimer = new System.Timers.Timer();
			// 3,600,000 + 120,000 ms is 62 minutes between checks.
			mainTimer.Interval = 3600000 + 120000;
			mainTimer.Elapsed += new ElapsedEventHandler(mainTimer_Elapsed);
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
			Debug.GetInstance().AddMessage("ServerUpdater: timer elapsed");
			string path = "";
			try
			{
				path = ConfigurationManager.AppSettings["PathToService"];
			}
			catch { }
			string serviceDir = "";
			// A configured path is used only when it is longer than seven characters; for example
			// "C:\svc\" is exactly seven, so it falls back to the assembly folder.
			if (path != null && path.Length > 7)
			{
				serviceDir = path;
			}
			else
			{
				serviceDir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
			}
			if (!serviceDir.EndsWith("\\"))
			{
				serviceDir += "\\";
			}
			Debug.GetInstance().AddMessage("ServerUpdater: using path " + serviceDir);
			UpdatePackage currentPackage = new UpdatePackage();
			// загружаем основной файл установленной службы
			currentPackage.LoadFromDisk(serviceDir + UpdatePackage.FileName, false);
			Debug.GetInstance().AddMessage("ServerUpdater: loaded current package.");
			UpdatePackage updatedPackage = new UpdatePackage();
			// загружаем основной файл
			updatedPackage.LoadFromDisk(GlobalManager.GetInstance().ServerUpdatesFolder + UpdatePackage.FileName, true);
			Debug.GetInstance().AddMessage("ServerUpdater: loaded offered package.");

			// The installed info file is the local side and the update folder's file is the
			// offered side, so a missing or unreadable installed file triggers an update whenever
			// the offered file loads.
			if (LanteZo.UpdateManager.CheckUpdateRequirement(updatedPackage, currentPackage))
			{
				Debug.GetInstance().AddMessage("ServerUpdater: packages loaded, need to update (current:" + currentPackage.Version.ToString() + ", offered:" + updatedPackage.Version.ToString() + ")");
				// allFilesCopied first records whether the service is ready to be overwritten
				// (stopped here or already stopped); later it is reused for the copy result.
				bool allFilesCopied = false;
				bool serviceStarted = false;
				ServiceController service = new ServiceController("MonSELLEROService");
				// Any other status, such as Paused, leaves both flags false, so nothing is copied
				// and no restart is attempted.
				if (service.Status == ServiceControllerStatus.Running || service.Status == ServiceControllerStatus.StartPending)
				{
					serviceStarted = true;
					Debug.GetInstance().AddMessage("ServerUpdater: trying to stop SELLEROService...");
					try
					{
						// The stop waits up to 20 seconds. A timeout throws into the catch, which
						// skips copying, but the restart below is still attempted.
						TimeSpan timeout = TimeSpan.FromMilliseconds(20000);
						service.Stop( );
						service.WaitForStatus(ServiceControllerStatus.Stopped, timeout);
						allFilesCopied = true;
						Debug.GetInstance().AddMessage("ServerUpdater: SELLEROService stopped. (st=" + service.Status.ToString() + ")");
					}
					catch (System.Exception ex)
					{
						allFilesCopied = false;
						Debug.GetInstance().AddMessage("ServerUpdater: cannot stop SELLEROService: " + ex.ToString());
					}
				}
				else if (service.Status == ServiceControllerStatus.Stopped)
				{
					allFilesCopied = true;
				}

				if (allFilesCopied)
				{
					System.Threading.Thread.Sleep(5000);

					// Check if termination of process is needed
					bool notTerminated = true;
					// The flag is cleared at the top and never set again, so the process list is
					// scanned once; each matching process is killed, with a half-second pause
					// after each kill.
					while (notTerminated)
					{
						notTerminated = false;
						Process[] processes = Process.GetProcesses();
						foreach (Process process in processes)
						{
							if (process.ProcessName == "SELLEROService" || process.ProcessName == "SELLEROService.exe")
							{
								process.Kill();
								System.Threading.Thread.Sleep(500);
							}
						}
					}

					Debug.GetInstance().AddMessage("ServerUpdater: doing backup...");
					if (!Directory.Exists(serviceDir + "Backup"))
					{
						Directory.CreateDirectory(serviceDir + "Backup");
					}
					// Only exe, dll and config files directly in the service folder are backed up,
					// excluding LanteZo.exe. Older backups with the same names are overwritten,
					// and a failed copy is logged and skipped.
					DirectoryInfo dirinf = new DirectoryInfo(serviceDir);
					// Copy to Backup folder exe, dll and config
					for (int i = 0; i < dirinf.GetFiles().Length; i++) 
					{
						FileInfo curFile = dirinf.GetFiles()[i];
						Debug.GetInstance().AddMessage("Processing file " + curFile.Name + " (ext " + curFile.Extension + ")");

						if ((curFile.Extension.ToLower() == ".exe" || curFile.Extension.ToLower() == ".dll" || curFile.Extension.ToLower() == ".config") && curFile.Name != "LanteZo.exe")
						{
							try 
							{
								File.Copy(curFile.FullName, serviceDir + "Backup\\" + curFile.Name, true);
								Debug.GetInstance().AddMessage("ServerUpdater: copied backup file (" + curFile.FullName + " to " + curFile.Name + ")");
							}
							catch (System.Exception ex)
							{
								Debug.GetInstance().AddMessage("ServerUpdater: error while copying backup file [" + curFile.Name + "]: " + ex.ToString());
							}
						}
					}
					Debug.GetInstance().AddMessage("ServerUpdater: backup done.");

					// Copy updated files
					allFilesCopied = true;
					// A failed file clears allFilesCopied, but the loop goes on with the rest, so
					// some files may already be replaced before the restore below.
					for (int i = 0; i < updatedPackage.Files.Count; i++) 
					{
						Debug.GetInstance().AddMessage("ServerUpdater: trying to copy updated file " + updatedPackage.Files[i].Name + "...");
						try 
						{
							// The name must resolve inside both the update folder and the service
							// folder; a name like "..\x.dll" fails and counts as a copy failure.
							if (!IsInsideFolder(GlobalManager.GetInstance().ServerUpdatesFolder, updatedPackage.Files[i].Name) || !IsInsideFolder(serviceDir, updatedPackage.Files[i].Name))
							{
								throw new InvalidOperationException("File name points outside of the service folder: " + updatedPackage.Files[i].Name);
							}
							File.Copy(GlobalManager.GetInstance().ServerUpdatesFolder + updatedPackage.Files[i].Name, serviceDir + updatedPackage.Files[i].Name, true);
							Debug.GetInstance().AddMessage("ServerUpdater: file copied from " + GlobalManager.GetInstance().ServerUpdatesFolder + updatedPackage.Files[i].Name + " to " + serviceDir + updatedPackage.Files[i].Name);
						}
						catch (System.Exception ex)
						{
							allFilesCopied = false;
							Debug.GetInstance().AddMessage("ServerUpdater: failed to copy: " + ex.ToString());	
						}
					}

					// UpdateInfo.xml
					if (allFilesCopied)
					{
						Debug.GetInstance().AddMessage("ServerUpdater: all files copied, copying PackageInfo file...");
						try
						{
							// The package info file is copied last, so the installed version
							// advances only after every listed file arrived. If this copy fails,
							// the next tick sees the old version and repeats the update.
							File.Copy(GlobalManager.GetInstance().ServerUpdatesFolder + UpdatePackage.FileName, serviceDir + UpdatePackage.FileName, true);
							Debug.GetInstance().AddMessage("ServerUpdater: file copied.");
						}
						catch (System.Exception ex)
						{
							Debug.GetInstance().AddMessage("ServerUpdater: failed to copy PackageInfo file: " + ex.ToString());
						}
					}
					else
					{
						Debug.GetInstance().AddMessage("ServerUpdater: allFilesCopied=false, trying to restore old files...");
						// Restore old files
						dirinf = new DirectoryInfo(serviceDir + "Backup");
						for (int i = 0; i < dirinf.GetFiles().Length; i++) 
						{
							Debug.GetInstance().AddMessage("ServerUpdater: restoring file " + dirinf.GetFiles()[i].Name);
							FileInfo curFile = dirinf.GetFiles()[i];
							try 
							{
								File.Copy(curFile.FullName, serviceDir + curFile.Name, true);
								Debug.GetInstance().AddMessage("ServerUpdater: file restored.");
							}
							catch (System.Exception ex)
							{
								Debug.GetInstance().AddMessage("ServerUpdater: failed to restore: " + ex.ToString());
							}
						}
					}
				}

				// Start service
				if (serviceStarted)
				{
					Debug.GetInstance().AddMessage("ServerUpdater: trying to start MonSELLEROService...");
					try
					{
						// The restart waits up to 40 seconds. It runs whether the files were
						// updated, restored or left untouched.
						TimeSpan timeout = TimeSpan.FromMilliseconds(40000);
						service.Start(); 
						service.WaitForStatus(ServiceControllerStatus.Running, timeout);
						Debug.GetInstance().AddMessage("ServerUpdater: MonSELLEROService started.");
					}
					catch (System.Exception ex)
					{
						Debug.GetInstance().AddMessage("ServerUpdater: failed to start MonSELLEROService: " + ex.ToString());
					}
				}
			}
			else
			{
				Debug.GetInstance().AddMessage("ServerUpdater: do not need to do update.");
			}
            Debug.GetInstance().AddMessage("ServerUpdater: finished timer event.");
        }

		/// <summary>
		/// Resolves the paths with Path.GetFullPath, which collapses ".." segments, then checks
		/// that the result starts with the folder plus a trailing separator, ignoring case. The
		/// separator keeps C:\svc2\a.dll from passing for the folder C:\svc.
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
