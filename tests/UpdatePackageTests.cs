/*
 * Checks UpdatePackage on its own. It covers saving to and loading from a private temporary
 * folder, checksum verification on load, files without bytes or with paths outside the folder, and
 * the rule UpdateManager.CheckUpdateRequirement uses to accept an offer.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace LanteZo.Tests
{
	public class UpdatePackageTests : IDisposable
	{
		/// <summary>
		/// xUnit builds a new instance for each test, so every test gets its own random folder,
		/// which Dispose removes again.
		/// </summary>
		private readonly string folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());

		public UpdatePackageTests()
		{
			Directory.CreateDirectory(folder);
		}

		public void Dispose()
		{
			Directory.Delete(folder, true);
		}

		[Fact]
		public void SavedPackageLoadsBackWithItsFiles()
		{
			UpdatePackage saved = TestHelper.MakePackage(UpdateTarget.Server, 7, "Service.exe", "Service.dll");
			saved.SaveToDisk(folder);

			UpdatePackage loaded = TestHelper.Load(folder);
			Assert.True(loaded.LoadedCorrectly, loaded.LoadError);
			Assert.Equal(UpdateTarget.Server, loaded.Target);
			Assert.Equal(7, loaded.Version);
			Assert.Equal(new[] { "Service.exe", "Service.dll" }, loaded.Files.Select(f => f.Name));
			Assert.Equal(saved.Files.Select(f => f.Content), loaded.Files.Select(f => f.Content));
		}

		[Fact]
		public void ChangedFileFailsItsChecksum()
		{
			TestHelper.MakePackage(UpdateTarget.Client, 1, "Client.exe").SaveToDisk(folder);
			// Rewriting the bytes after saving leaves the listed checksum stale, so loading
			// reports failure.
			File.WriteAllText(Path.Combine(folder, "Client.exe"), "changed");

			Assert.False(TestHelper.Load(folder).LoadedCorrectly);
		}

		[Fact]
		public void FileNotInMemoryIsListedButNotWritten()
		{
			UpdatePackage package = TestHelper.MakePackage(UpdateTarget.Client, 1, "Client.exe");
			package.Files[0].Content = null;
			package.SaveToDisk(folder);

			// With Content set to null, Loaded is false: the package list is still written, but
			// the file itself is skipped.
			Assert.True(File.Exists(Path.Combine(folder, UpdatePackage.FileName)));
			Assert.False(File.Exists(Path.Combine(folder, "Client.exe")));
		}

		[Fact]
		public void FileOutsideThePackageFolderIsRefused()
		{
			UpdatePackage package = TestHelper.MakePackage(UpdateTarget.Client, 1, "../outside.txt");
			Assert.Throws<ArgumentException>(() => package.SaveToDisk(folder));
			Assert.False(File.Exists(Path.Combine(folder, "../outside.txt")));

			// the xml that lists it was written before the refusal
			Assert.False(TestHelper.Load(folder).LoadedCorrectly);
		}

		[Theory]
		[InlineData(3, true, true, true)]
		[InlineData(2, true, true, false)]
		[InlineData(1, false, true, true)]
		[InlineData(3, false, false, false)]
		public void OfferedUpdateIsNeededWhenItLoadedAndIsNewerOrThereIsNoLocalPackage(int _offeredVersion, bool _localLoaded, bool _offeredLoaded, bool _needed)
		{
			// The local package is version 2. An offer of 3 against a loaded local gives true, and
			// an equal 2 gives false. An offer of 1 gives true because the local package failed to
			// load, and 3 gives false because the offer itself failed to load.
			UpdatePackage local = TestHelper.MakePackage(UpdateTarget.Client, 2);
			local.LoadedCorrectly = _localLoaded;
			UpdatePackage offered = TestHelper.MakePackage(UpdateTarget.Client, _offeredVersion);
			offered.LoadedCorrectly = _offeredLoaded;

			Assert.Equal(_needed, UpdateManager.CheckUpdateRequirement(offered, local));
		}
	}
}
