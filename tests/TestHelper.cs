using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using Xunit;

// The tests share the program's folders and its one GlobalManager: run them one at a time
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace LanteZo.Tests
{
	/// <summary>
	/// The program's folders beside LanteZo.exe, the started service, and packages made for the tests
	/// </summary>
	static class TestHelper
	{
		public static readonly string ProgramDir = Path.GetDirectoryName(typeof(GlobalManager).Assembly.Location);
		private static MainService service;

		public static string UpdatesDir(UpdateTarget _target)
		{
			return Path.Combine(ProgramDir, "Updates", _target.ToString());
		}

		// Leaves the program's folders as a first start finds them
		public static void Clean()
		{
			foreach (string dir in new[] { Path.Combine(ProgramDir, "Updates"), Path.Combine(ProgramDir, "Backup") })
			{
				if (Directory.Exists(dir))
					Directory.Delete(dir, true);
			}
			File.Delete(Path.Combine(ProgramDir, UpdatePackage.FileName));
			Directory.CreateDirectory(UpdatesDir(UpdateTarget.Client));
			Directory.CreateDirectory(UpdatesDir(UpdateTarget.Server));
		}

		// MainService, started once as the service runner starts it
		public static MainService Service
		{
			get
			{
				if (service == null)
				{
					service = new MainService();
					Call(service, "OnStart", new object[] { new string[0] });
				}
				return service;
			}
		}

		// Does now what the timer of MainService's UpdatesChecker or ServerUpdater does when it elapses
		public static void Elapse(string _field)
		{
			object owner = typeof(MainService).GetField(_field, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(Service);
			Call(owner, "mainTimer_Elapsed", new object[] { null, null });
		}

		private static void Call(object _owner, string _method, object[] _args)
		{
			_owner.GetType().GetMethod(_method, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(_owner, _args);
		}

		// A whole package, its files in memory with their checksums (MD5, each byte in hex without a leading zero, as GetFileChecksum writes it)
		public static UpdatePackage MakePackage(UpdateTarget _target, int _version, params string[] _names)
		{
			UpdatePackage package = new UpdatePackage();
			package.Target = _target;
			package.Version = _version;
			package.LoadedCorrectly = true;
			foreach (string name in _names)
			{
				UpdatedFile file = new UpdatedFile();
				file.Name = name;
				file.Content = Encoding.UTF8.GetBytes(name + " v" + _version);
				file.Checksum = string.Concat(MD5.Create().ComputeHash(file.Content).Select(b => b.ToString("X")));
				package.Files.Add(file);
			}
			return package;
		}

		public static UpdatePackage Load(string _folder)
		{
			UpdatePackage package = new UpdatePackage();
			package.LoadFromDisk(_folder, true);
			return package;
		}
	}
}
