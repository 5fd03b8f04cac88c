/*
 * Appends timestamped messages, each followed by a blank line, to UpdateService.log next to the
 * executing assembly. Every class logs through the one shared instance.
 */
using System;
using System.Reflection;
using System.IO;

namespace LanteZo
{
	public class Debug
	{
		protected static Debug instance;
		public static Debug GetInstance()
		{
			if (instance == null) 
			{
				instance = new Debug();
			}
			return instance;
		}
		protected Debug()
		{
		}
		public void AddMessage(string _message)
		{
			try 
			{
				string path = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + @"\UpdateService.log";
				bool appendOrCreate = false;
				if (File.Exists(path))
				{
					FileInfo inf = new FileInfo(path);
					// A log over 20,000,000 bytes (for example 20,000,001) is overwritten instead
					// of appended; any I/O failure is swallowed, so logging never throws to
					// callers.
					appendOrCreate = inf.Length > 20000000 ? false : true;
				}
				StreamWriter sw = new StreamWriter(path, appendOrCreate);
				sw.WriteLine(DateTime.Now.ToString() + " - " + _message);
				sw.WriteLine();
				sw.Close();
			}
			catch { }
			
		}
	}
}
