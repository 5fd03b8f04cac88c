/*
 * Drives the running service through its remoting proxy. Each test starts from cleaned update
 * folders, uploads or offers packages made in memory, and then checks version numbers, returned
 * contents and what ends up on disk. ServerUpdater is run by invoking its timer handler directly.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace LanteZo.Tests
{
	public class ServiceTests
	{
		private readonly UpdaterService remote;

		public ServiceTests()
		{
			TestHelper.Clean();
			Assert.NotNull(TestHelper.Service);
			// Activator.GetObject only builds a proxy, so no call reaches the service until the
			// first method is called on it.
			remote = (UpdaterService)Activator.GetObject(typeof(UpdaterService), "tcp://127.0.0.1:18085/UpdaterService");
		}

		[Fact]
		public void StartedServiceGivesOutTheUploadedClientUpdate()
		{
			UpdatePackage uploaded = TestHelper.MakePackage(UpdateTarget.Client, 4, "Client.exe", "Client.dll");
			remote.UploadUpdate(uploaded, UpdateTarget.Client);

			Assert.Equal(4, remote.GetClientVersionNum());
			UpdatePackage given = remote.GetClientUpdate();
			Assert.Equal(uploaded.Files.Select(f => f.Content), given.Files.Select(f => f.Content));
		}

		[Fact]
		public void OfferedUpdateIsAcceptedOnlyWhenNewer()
		{
			// Right after Clean no client package exists, so the version is -1 and no update is
			// given out.
			Assert.Equal(-1, remote.GetClientVersionNum());
			Assert.Null(remote.GetClientUpdate());

			remote.UploadUpdate(TestHelper.MakePackage(UpdateTarget.Client, 3, "Client.exe"), UpdateTarget.Client);
			Assert.True(remote.OfferUpdate(TestHelper.MakePackage(UpdateTarget.Client, 4)));
			Assert.False(remote.OfferUpdate(TestHelper.MakePackage(UpdateTarget.Client, 2)));
		}

		[Fact]
		public void UploadThatDoesNotLoadIsRemovedAndTheNextIsSaved()
		{
			UpdatePackage broken = TestHelper.MakePackage(UpdateTarget.Client, 5, "Client.exe");
			// "0" cannot equal the hex MD5 text of the content, so this upload fails to load and
			// its folder is gone afterwards.
			broken.Files[0].Checksum = "0";
			remote.UploadUpdate(broken, UpdateTarget.Client);
			Assert.False(Directory.Exists(TestHelper.UpdatesDir(UpdateTarget.Client)));

			remote.UploadUpdate(TestHelper.MakePackage(UpdateTarget.Client, 6, "Client.exe"), UpdateTarget.Client);
			Assert.Equal(6, remote.GetClientVersionNum());
		}

		[Fact]
		public void ServerUpdaterLeavesTheSameVersionAlone()
		{
			string offered = TestHelper.UpdatesDir(UpdateTarget.Server);
			TestHelper.MakePackage(UpdateTarget.Server, 5, "Service.dll").SaveToDisk(offered);
			// Copying the package list into the program folder makes version 5 the installed one,
			// so the offered version 5 is not newer and nothing is copied or backed up.
			File.Copy(Path.Combine(offered, UpdatePackage.FileName), Path.Combine(TestHelper.ProgramDir, UpdatePackage.FileName));

			TestHelper.Elapse("serverUpdater");

			Assert.False(File.Exists(Path.Combine(TestHelper.ProgramDir, "Service.dll")));
			Assert.False(Directory.Exists(Path.Combine(TestHelper.ProgramDir, "Backup")));
		}
	}
}
