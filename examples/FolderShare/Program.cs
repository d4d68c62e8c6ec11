using System;

namespace Dranovel.DavServer.Examples
{
	public static class Program
	{
		/// <summary>
		/// FolderShare &lt;folder&gt; [port] [--read-only]: serves the folder until the process ends.
		/// No port, or 0, lets Server pick a free one.
		/// </summary>
		public static int Main(string[] args)
		{
			var readOnly = Array.IndexOf(args, "--read-only") >= 0;
			var values = Array.FindAll(args, arg => arg != "--read-only");
			if (values.Length < 1)
			{
				Console.Error.WriteLine("usage: FolderShare <folder> [port] [--read-only]");
				return 1;
			}
			var port = (values.Length > 1) ? int.Parse(values[1]) : 0;

			var server = new Server(new FolderBridge(values[0]), "localhost", port, readOnly);
			server.Start();
			Console.WriteLine(server.Url);
			server.Wait();
			return 0;
		}
	}
}
