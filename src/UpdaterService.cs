/*
 * Gives remote callers the client update package and takes uploaded packages. Deriving from
 * MarshalByRefObject means callers hold a proxy while the methods run where the object lives,
 * against the folders from GlobalManager.
 */
using System;
using System.IO;
using System.Xml.Serialization;

namespace LanteZo
{
	/// <summary>
	/// Удалённый сервис, предоставляющий информацию об обновлениях и раздающий их
	/// </summary>
	[Serializable()]
	public class UpdaterService : System.MarshalByRefObject
	{
		public UpdaterService()
		{
		}

		/// <summary>
		/// Returns the client package version, or -1 when the client folder's package does not
		/// load.
		/// </summary>
		public int GetClientVersionNum()
		{
			Debug.GetInstance().AddMessage("UpdatePackage.GetClientVersionNum: executed.");
			UpdatePackage clientUpdate = new UpdatePackage();
			clientUpdate.LoadFromDisk(GlobalManager.GetInstance().ClientUpdatesFolder, false);
			if (clientUpdate.LoadedCorrectly == true)
			{
				Debug.GetInstance().AddMessage("UpdatePackage.GetClientVersionNum: will return " + clientUpdate.Version.ToString());
				return clientUpdate.Version;
			}
			Debug.GetInstance().AddMessage("UpdatePackage.GetClientVersionNum: will return [-1]");
			return -1;
		}
		/// <summary>
		/// Returns null instead of a partly loaded package when loading fails.
		/// </summary>
		public UpdatePackage GetClientUpdate()
		{
			Debug.GetInstance().AddMessage("UpdatePackage.GetClientUpdate: executed.");
			UpdatePackage clientUpdate = new UpdatePackage();
			clientUpdate.LoadFromDisk(GlobalManager.GetInstance().ClientUpdatesFolder, true);
			if (clientUpdate.LoadedCorrectly == true)
			{
				return clientUpdate;
			}
			return null;
		}
		public bool OfferUpdate(UpdatePackage _updatePackage)
		{
			Debug.GetInstance().AddMessage("UpdatePackage.OfferUpdate: OfferUpdate executed");
            return LanteZo.UpdateManager.CheckUpdateRequirement(_updatePackage);
        }
        public void UploadUpdate(UpdatePackage _updatePackage, UpdateTarget _target)
        {
			Debug.GetInstance().AddMessage("UpdatePackage.UploadUpdate: executed.");

            // The package is written first and then reloaded from disk. If the reload fails, the
            // whole target folder is deleted recursively, including its temp subfolder and any
            // earlier package.
            _updatePackage.SaveToDisk(GlobalManager.GetInstance().GetLocalPath( _target));

			UpdatePackage loaded = new UpdatePackage();
			loaded.LoadFromDisk(GlobalManager.GetInstance().GetLocalPath(_target), true);
			if (loaded.LoadedCorrectly == false)
			{
                Directory.Delete(GlobalManager.GetInstance().GetLocalPath(_target), true); // Directory.Delete(иначе не убьет дочерние)
            }
			
		}
	}
}
