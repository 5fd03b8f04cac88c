/*
 * Decides whether an offered update package should replace the local one, based on whether each
 * package loaded and on their version numbers.
 */
using System;

namespace LanteZo
{
	/// <summary>
	/// Решает, нужно ли применять предложенное обновление
	/// </summary>
	public class UpdateManager
	{
		public UpdateManager()
		{
		}

		/// <summary>
		/// Loads the local package from the folder GetLocalPath gives for the offered package's
		/// target, then applies the two-package rule.
		/// </summary>
		public static bool CheckUpdateRequirement(UpdatePackage _offeredUpdate)
		{
			UpdatePackage localVersion = new UpdatePackage();
			localVersion.LoadFromDisk(GlobalManager.GetInstance().GetLocalPath(_offeredUpdate.Target), false);
			return CheckUpdateRequirement(_offeredUpdate, localVersion);
		}

		/// <summary>
		/// Example: local 5 and offered 6 gives true, and both 6 gives false. An offered package
		/// that failed to load always gives false, and a local one that failed to load makes its
		/// version irrelevant.
		/// </summary>
		public static bool CheckUpdateRequirement(UpdatePackage _offeredUpdate, UpdatePackage _localVersion)
		{
			Debug.GetInstance().AddMessage("UpdateManager: CheckUpdateRequirement: local update loaded=" + _localVersion.LoadedCorrectly.ToString()
				+ ", offered update loaded=" + _offeredUpdate.LoadedCorrectly.ToString()
				+ ", local version=" + _localVersion.Version.ToString()
				+ ", offered version=" + _offeredUpdate.Version.ToString());

			// Обновляемся, если предложенное обновление загрузилось и локальной версии нет или предложенная версия новее
			if (_offeredUpdate.LoadedCorrectly && (!_localVersion.LoadedCorrectly || _localVersion.Version < _offeredUpdate.Version))
			{
				Debug.GetInstance().AddMessage("UpdateManager: will return true");
				return true;
			}
			Debug.GetInstance().AddMessage("UpdateManager: will return false");
			return false;
		}
	}
}
