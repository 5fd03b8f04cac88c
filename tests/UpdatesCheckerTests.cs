/*
 * Runs the UpdatesChecker's timer handler against a small HTTP server that serves files from a
 * temporary folder with Client and Server subfolders, and then inspects the program's Updates
 * folders. Each test publishes a package there, triggers one check, and verifies whether a newer,
 * intact package of the right target was copied locally.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using Xunit;

namespace LanteZo.Tests
{
	/// <summary>
	/// The download job against an update server on 127.0.0.1 (App.config points both addresses at it)
	/// </summary>
	public class UpdatesCheckerTests : IDisposable
	{
		private readonly string served = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
		/// <summary>
		/// The listener is started in the constructor before the serving thread, so requests that
		/// arrive early wait in the listener's queue.
		/// </summary>
		private readonly HttpListener listener = new HttpListener();

		public UpdatesCheckerTests()
		{
			TestHelper.Clean();
			Directory.CreateDirectory(Path.Combine(served, "Client"));
			Directory.CreateDirectory(Path.Combine(served, "Server"));
			listener.Prefixes.Add("http://127.0.0.1:18086/");
			listener.Start();
			// A background thread does not keep the test process alive while it is blocked in
			// GetContext.
			new Thread(Serve) { IsBackground = true }.Start();
		}

		public void Dispose()
		{
			listener.Close();
			Directory.Delete(served, true);
		}

		private void Serve()
		{
			try
			{
				while (true)
				{
					HttpListenerContext context = listener.GetContext();
					// The URL path is appended as it is: a request for /Client/Client.exe reads
					// served + "/Client/Client.exe", and anything missing gets 404.
					string path = served + context.Request.Url.AbsolutePath;
					if (File.Exists(path))
					{
						byte[] data = File.ReadAllBytes(path);
						context.Response.OutputStream.Write(data, 0, data.Length);
					}
					else
					{
						context.Response.StatusCode = 404;
					}
					// Closing the response sends it, even an empty 404, before the loop takes the
					// next request.
					context.Response.Close();
				}
			}
			catch (Exception) { } // the listener was closed
		}

		private string Served(UpdateTarget _target)
		{
			return Path.Combine(served, _target.ToString());
		}

		[Fact]
		public void NewerClientPackageIsDownloaded()
		{
			UpdatePackage offered = TestHelper.MakePackage(UpdateTarget.Client, 2, "Client.exe", "Client.dll");
			offered.SaveToDisk(Served(UpdateTarget.Client));

			TestHelper.Elapse("updatesChecker");

			UpdatePackage local = TestHelper.Load(TestHelper.UpdatesDir(UpdateTarget.Client));
			Assert.True(local.LoadedCorrectly, local.LoadError);
			Assert.Equal(2, local.Version);
			Assert.Equal(offered.Files.Select(f => f.Content), local.Files.Select(f => f.Content));
		}

		[Fact]
		public void PackageThatFailsItsChecksumIsRemoved()
		{
			TestHelper.MakePackage(UpdateTarget.Client, 2, "Client.exe").SaveToDisk(Served(UpdateTarget.Client));
			File.WriteAllText(Path.Combine(Served(UpdateTarget.Client), "Client.exe"), "broken");

			TestHelper.Elapse("updatesChecker");

			Assert.False(File.Exists(Path.Combine(TestHelper.UpdatesDir(UpdateTarget.Client), UpdatePackage.FileName)));
		}

		[Fact]
		public void VersionThatIsNotNewerDownloadsNoFile()
		{
			// The local and served packages are both version 2, so the offer is not newer and its
			// file is never fetched.
			TestHelper.MakePackage(UpdateTarget.Client, 2, "Old.exe").SaveToDisk(TestHelper.UpdatesDir(UpdateTarget.Client));
			TestHelper.MakePackage(UpdateTarget.Client, 2, "Client.exe").SaveToDisk(Served(UpdateTarget.Client));

			TestHelper.Elapse("updatesChecker");

			Assert.False(File.Exists(Path.Combine(TestHelper.UpdatesDir(UpdateTarget.Client), "Client.exe")));
		}

		[Fact]
		public void UnreachablePackageOrOneOfTheOtherTargetChangesNothing()
		{
			// the client address offers a server package; the server address has none
			TestHelper.MakePackage(UpdateTarget.Server, 3, "Service.dll").SaveToDisk(Served(UpdateTarget.Client));

			// The client package has the wrong target and the server request gets 404, so neither
			// Updates folder may gain a file.
			TestHelper.Elapse("updatesChecker");

			Assert.Empty(Directory.GetFiles(TestHelper.UpdatesDir(UpdateTarget.Client)));
			Assert.Empty(Directory.GetFiles(TestHelper.UpdatesDir(UpdateTarget.Server)));
		}
	}
}
