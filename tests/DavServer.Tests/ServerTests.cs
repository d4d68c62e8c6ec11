/*
 * Checks server-wide behavior rather than single verbs: read-only mode and stopping and restarting
 * the server. A read-only share must refuse every changing verb with 403 and leave the folder's
 * files untouched, while GET and PROPFIND keep working. The second test checks that a stopped
 * server refuses connections and that ReadOnly can be switched while the server runs.
 */
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using Xunit;

namespace Dranovel.DavServer.Tests
{
	public class ServerTests
	{
		[Fact]
		public void ReadOnlyServerRefusesChanges()
		{
			using (var share = new Share(true))
			{
				share.Write("d/a.txt", "one");
				var update = "<D:propertyupdate xmlns:D=\"DAV:\"><D:set><D:prop><D:displayname>b.txt</D:displayname></D:prop></D:set></D:propertyupdate>";
				Assert.Equal(HttpStatusCode.Forbidden, share.Send("PUT", "/d/a.txt", "two").StatusCode);
				Assert.Equal(HttpStatusCode.Forbidden, share.Send("POST", "/d/c.txt", "two").StatusCode);
				Assert.Equal(HttpStatusCode.Forbidden, share.Send("DELETE", "/d/a.txt").StatusCode);
				Assert.Equal(HttpStatusCode.Forbidden, share.Send("MKCOL", "/e").StatusCode);
				Assert.Equal(HttpStatusCode.Forbidden, share.Send("COPY", "/d", null, "Destination", "/e").StatusCode);
				Assert.Equal(HttpStatusCode.Forbidden, share.Send("MOVE", "/d", null, "Destination", "/e").StatusCode);
				Assert.Equal(HttpStatusCode.Forbidden, share.Send("PROPPATCH", "/d/a.txt", update).StatusCode);
				// The folder tree, listed in full and sorted, must still hold exactly d and
				// d/a.txt, so no refused verb created or removed anything.
				Assert.Equal(new[] { share.Disk("d"), share.Disk("d/a.txt") }, Directory.GetFileSystemEntries(share.Folder, "*", SearchOption.AllDirectories).OrderBy(path => path));
				Assert.Equal("one", File.ReadAllText(share.Disk("d/a.txt")));

				Assert.Equal(HttpStatusCode.OK, share.Send("GET", "/d/a.txt").StatusCode);
				Assert.Equal((HttpStatusCode)207, share.Send("PROPFIND", "/d").StatusCode);
			}
		}

		[Fact]
		public void StopAndStartAndReadOnlySwitch()
		{
			using (var share = new Share())
			{
				Assert.Equal(HttpStatusCode.OK, share.Send("OPTIONS", "/").StatusCode);
				share.Server.Stop();
				Assert.True(share.Server.Stopped);
				// While stopped, nothing accepts the connection, so the client throws instead of
				// returning a status code.
				Assert.Throws<HttpRequestException>(() => share.Send("OPTIONS", "/"));

				share.Server.Start();
				Assert.False(share.Server.Stopped);
				Assert.Equal(HttpStatusCode.Created, share.Send("PUT", "/a.txt", "one").StatusCode);
				share.Server.ReadOnly = true;
				// Switching ReadOnly on while the server runs takes effect for the very next
				// request.
				Assert.Equal(HttpStatusCode.Forbidden, share.Send("PUT", "/a.txt", "two").StatusCode);

				share.Server.Stop();
				share.Server.ReadOnly = false;
				share.Server.Start();
				// The test expects that setting ReadOnly to false while stopped has no effect
				// after Start, so the earlier read-only setting still holds and a.txt keeps "one".
				Assert.Equal(HttpStatusCode.Forbidden, share.Send("PUT", "/a.txt", "two").StatusCode);
				Assert.Equal("one", File.ReadAllText(share.Disk("a.txt")));
			}
		}
	}
}
