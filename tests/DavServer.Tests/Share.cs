using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Xml.Linq;
using Dranovel.DavServer.Examples;

namespace Dranovel.DavServer.Tests
{
	/// <summary>
	/// A Server over a FolderBridge on a fresh temporary folder, with a client for it. Dispose
	/// stops the server and deletes the folder.
	/// </summary>
	internal sealed class Share : IDisposable
	{
		public static readonly XNamespace Dav = "DAV:";

		public Share(bool readOnly = false)
		{
			this.Folder = Directory.CreateTempSubdirectory("davserver-").FullName;
			this.Server = new Server(new FolderBridge(this.Folder), "localhost", 0, readOnly);
			this.Server.Start();
			this.Client = new HttpClient { BaseAddress = new Uri(this.Server.Url) };
		}

		public string Folder { get; }

		public Server Server { get; }

		private HttpClient Client { get; }

		/// <summary>
		/// The disk path of a share path such as "d/a.txt".
		/// </summary>
		public string Disk(string path)
		{
			return Path.Combine(this.Folder, path);
		}

		/// <summary>
		/// Writes a file under the folder, making its parent folders.
		/// </summary>
		public string Write(string path, string text)
		{
			var full = this.Disk(path);
			Directory.CreateDirectory(Path.GetDirectoryName(full));
			File.WriteAllText(full, text);
			return full;
		}

		/// <summary>
		/// Sends a request; headers are given as name, value pairs.
		/// </summary>
		public HttpResponseMessage Send(string method, string path, string body = null, params string[] headers)
		{
			var request = new HttpRequestMessage(new System.Net.Http.HttpMethod(method), path);
			if (body != null)
			{
				request.Content = new StringContent(body);
			}
			for (var i = 0; i < headers.Length; i += 2)
			{
				request.Headers.TryAddWithoutValidation(headers[i], headers[i + 1]);
			}
			return this.Client.Send(request);
		}

		public static string Text(HttpResponseMessage response)
		{
			using (var reader = new StreamReader(response.Content.ReadAsStream()))
			{
				return reader.ReadToEnd();
			}
		}

		public static XDocument Xml(HttpResponseMessage response)
		{
			return XDocument.Parse(Share.Text(response));
		}

		/// <summary>
		/// The hrefs of a multistatus answer, sorted.
		/// </summary>
		public static string[] HRefs(XDocument doc)
		{
			return doc.Descendants(Share.Dav + "href").Select(href => href.Value).OrderBy(href => href, StringComparer.Ordinal).ToArray();
		}

		/// <summary>
		/// The status line of the propstat that holds the property name.
		/// </summary>
		public static string StatusOf(XDocument doc, XName name)
		{
			return doc.Descendants(name).Single().Parent.Parent.Element(Share.Dav + "status").Value;
		}

		public void Dispose()
		{
			this.Client.Dispose();
			this.Server.Stop();
			Directory.Delete(this.Folder, true);
		}
	}
}
