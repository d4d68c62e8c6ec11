/*
 * On Windows only, the type initializer starts a throwaway Server backed by EmptyBridge and
 * creates a directory at its UNC path. If that first attempt throws, it starts explorer on the UNC
 * path without a window and retries. It then ends explorer and stops the server. Server.Start
 * creates an instance, so this runs at most once per process, on the first start.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;

namespace Dranovel.DavServer
{
	internal class Preparation
	{
		/// <summary>
		/// Every operation succeeds and every path resolves to an empty root directory, so any
		/// request to the throwaway server finds something.
		/// </summary>
		private class EmptyBridge : IBridge
		{
			public string Connect()
			{
				return new EmptyRoot().Path;
			}

			public void Disconnect()
			{
			}

			public bool Copy(string source, string destination)
			{
				return true;
			}

			public bool CreateDirectory(string path)
			{
				return true;
			}

			public bool CreateFile(string path, Stream stream, string type)
			{
				return true;
			}

			public void Delete(string path)
			{
			}

			public INode GetNode(string path)
			{
				return new EmptyRoot();
			}

			public IEnumerable<INode> GetNodes(string path)
			{
				yield break;
			}

			public bool Move(string source, string destination)
			{
				return true;
			}

			public bool Rename(string path, string name)
			{
				return true;
			}

			public bool SetArchivingAttribute(string path, bool value)
			{
				return true;
			}

			public bool SetHiddenAttribute(string path, bool value)
			{
				return true;
			}

			public bool SetReadOnlyAttribute(string path, bool value)
			{
				return true;
			}
		}

		private class EmptyRoot : IDirectory
		{
			public string Path { get; } = "/";

			public string Name { get; } = string.Empty;

			public DateTime Creation { get; } = DateTime.UtcNow;

			public bool ReadOnly { get; }

			public bool Hidden { get; }

			public bool Archiving { get; }
		}

		static Preparation()
		{
			if (Environment.OSVersion.Platform != PlatformID.Win32NT)
			{
				return;
			}

			var server = new Server(new EmptyBridge());
			server.Start();
			var unc = server.Unc;
			try
			{
				Directory.CreateDirectory(unc);
			}
			catch
			{
				var process = new Process();
				process.StartInfo.FileName = "explorer";
				process.StartInfo.Arguments = unc;
				process.StartInfo.UseShellExecute = false;
				process.StartInfo.CreateNoWindow = true;
				process.Start();

				// Up to 100 tries 100 ms apart, about 10 seconds in all; the first success ends
				// the loop.
				for (var c = 0; c < 100; ++c)
				{
					Thread.Sleep(100);
					try
					{
						Directory.CreateDirectory(unc);
						break;
					}
					catch
					{
					}
				}

				try
				{
					process.Kill();
				}
				catch
				{
				}
				process.Close();
			}
			server.Stop();
		}
	}
}
