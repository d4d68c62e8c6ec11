/*
 * Drives each WebDAV verb through a live Share and checks both the HTTP answer and the resulting
 * state of the temporary folder on disk. Each test builds its own Share, so the tests never share
 * files. Multistatus bodies are parsed as XML and inspected through Share's helpers for hrefs and
 * per-property status lines. Several tests send percent-encoded paths to confirm that request
 * paths and Destination values are decoded exactly once.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Xml.Linq;
using Xunit;

namespace Dranovel.DavServer.Tests
{
	public class MethodTests
	{
		/// <summary>
		/// Win32FileAttributes lives in the "urn:schemas-microsoft-com:" namespace rather than
		/// "DAV:", so it needs its own XName.
		/// </summary>
		private static readonly XName Attributes = (XNamespace)"urn:schemas-microsoft-com:" + "Win32FileAttributes";

		/// <summary>
		/// The {0} slot is filled through string.Format with the property elements to set. The Z
		/// prefix is already bound, so those elements can use it.
		/// </summary>
		private const string Update = "<D:propertyupdate xmlns:D=\"DAV:\" xmlns:Z=\"urn:schemas-microsoft-com:\"><D:set><D:prop>{0}</D:prop></D:set></D:propertyupdate>";

		/// <summary>
		/// This is a complete exclusive write lock request whose owner href is "someone", which
		/// LockAnswersAToken expects to see echoed back.
		/// </summary>
		private const string Lock = "<D:lockinfo xmlns:D=\"DAV:\"><D:lockscope><D:exclusive/></D:lockscope><D:locktype><D:write/></D:locktype><D:owner><D:href>someone</D:href></D:owner></D:lockinfo>";

		[Fact]
		public void OptionsNamesTheVerbs()
		{
			using (var share = new Share())
			{
				var response = share.Send("OPTIONS", "/");
				Assert.Equal(HttpStatusCode.OK, response.StatusCode);
				// The DAV header must carry exactly the single value "1".
				Assert.Equal("1", response.Headers.GetValues("DAV").Single());
				var verbs = new[] { "OPTIONS", "PROPFIND", "PROPPATCH", "MKCOL", "GET", "HEAD", "POST", "DELETE", "PUT", "COPY", "MOVE", "LOCK", "UNLOCK" };
				// Both lists are sorted before the comparison, so the Allow header may name the
				// verbs in any order but must name exactly these thirteen.
				Assert.Equal(verbs.OrderBy(verb => verb), response.Content.Headers.Allow.OrderBy(verb => verb));
			}
		}

		[Fact]
		public void MkcolMakesOneFolder()
		{
			using (var share = new Share())
			{
				Assert.Equal(HttpStatusCode.Created, share.Send("MKCOL", "/d").StatusCode);
				Assert.True(Directory.Exists(share.Disk("d")));
				// A second MKCOL on an existing folder is refused with 405 instead of succeeding
				// again.
				Assert.Equal(HttpStatusCode.MethodNotAllowed, share.Send("MKCOL", "/d").StatusCode);
				// A missing parent gives 409. The check at the end of this test shows that the
				// parent "x" is not created along the way.
				Assert.Equal(HttpStatusCode.Conflict, share.Send("MKCOL", "/x/y").StatusCode);
				// The root always exists, so MKCOL on it is refused with 405.
				Assert.Equal(HttpStatusCode.MethodNotAllowed, share.Send("MKCOL", "/").StatusCode);
				Assert.False(Directory.Exists(share.Disk("x")));
			}
		}

		[Fact]
		public void PutStoresAndReplaces()
		{
			using (var share = new Share())
			{
				Assert.Equal(HttpStatusCode.Created, share.Send("PUT", "/a.txt", "one").StatusCode);
				Assert.Equal("one", File.ReadAllText(share.Disk("a.txt")));
				// A new file answers 201 and a replaced file answers 204.
				Assert.Equal(HttpStatusCode.NoContent, share.Send("PUT", "/a.txt", "two").StatusCode);
				Assert.Equal("two", File.ReadAllText(share.Disk("a.txt")));
				Assert.Equal(HttpStatusCode.Conflict, share.Send("PUT", "/x/a.txt", "one").StatusCode);
				Directory.CreateDirectory(share.Disk("d"));
				// PUT onto a folder path is refused with 403, and the folder is left in place.
				Assert.Equal(HttpStatusCode.Forbidden, share.Send("PUT", "/d", "one").StatusCode);
				Assert.True(Directory.Exists(share.Disk("d")));
			}
		}

		[Fact]
		public void PostStoresLikePut()
		{
			using (var share = new Share())
			{
				// POST behaves like PUT and answers 201 for a new file.
				Assert.Equal(HttpStatusCode.Created, share.Send("POST", "/a.txt", "one").StatusCode);
				Assert.Equal("one", File.ReadAllText(share.Disk("a.txt")));
			}
		}

		[Fact]
		public void GetAnswersTheFile()
		{
			using (var share = new Share())
			{
				var full = share.Write("d/a.txt", "hello");
				var response = share.Send("GET", "/d/a.txt");
				Assert.Equal(HttpStatusCode.OK, response.StatusCode);
				Assert.Equal("hello", Share.Text(response));
				// The ETag is the file's last write time in UTC, written as a decimal count of
				// ticks.
				Assert.Equal(File.GetLastWriteTimeUtc(full).Ticks.ToString(), response.Headers.NonValidated["ETag"].ToString());
				Assert.Equal(HttpStatusCode.NotFound, share.Send("GET", "/d/b.txt").StatusCode);
				// GET on a folder answers 404, just as it does for a missing file.
				Assert.Equal(HttpStatusCode.NotFound, share.Send("GET", "/d").StatusCode);
			}
		}

		[Fact]
		public void HeadAnswersTheLengthWithoutBody()
		{
			using (var share = new Share())
			{
				share.Write("a.txt", "hello");
				var response = share.Send("HEAD", "/a.txt");
				Assert.Equal(HttpStatusCode.OK, response.StatusCode);
				// HEAD reports the length of "hello", which is 5 bytes, but sends no body.
				Assert.Equal(5, response.Content.Headers.ContentLength);
				Assert.Empty(Share.Text(response));
			}
		}

		[Fact]
		public void DeleteRemovesAFolderWithItsContents()
		{
			using (var share = new Share())
			{
				share.Write("d/s/a.txt", "hello");
				// DELETE removes the folder together with its nested subfolder and file.
				Assert.Equal(HttpStatusCode.NoContent, share.Send("DELETE", "/d").StatusCode);
				Assert.False(Directory.Exists(share.Disk("d")));
				// The root cannot be deleted: the answer is 405 and the share folder stays.
				Assert.Equal(HttpStatusCode.MethodNotAllowed, share.Send("DELETE", "/").StatusCode);
				Assert.True(Directory.Exists(share.Folder));

				// The request path is decoded once: "%2520" names the file "a%20b.txt", not "a b.txt".
				share.Write("a b.txt", "one");
				share.Write("a%20b.txt", "two");
				// The request is answered 204 and only the file literally named "a%20b.txt" is
				// removed.
				Assert.Equal(HttpStatusCode.NoContent, share.Send("DELETE", "/a%2520b.txt").StatusCode);
				Assert.False(File.Exists(share.Disk("a%20b.txt")));
				Assert.True(File.Exists(share.Disk("a b.txt")));
			}
		}

		[Fact]
		public void PropfindFollowsDepthAndTheRequestedProperties()
		{
			using (var share = new Share())
			{
				share.Write("d/a.txt", "hello");
				share.Write("d/s/b.txt", "hello");
				// Depth 0 lists only the folder itself. Its href ends in "/" even though the
				// request had none.
				Assert.Equal(new[] { "/d/" }, Share.HRefs(Share.Xml(share.Send("PROPFIND", "/d", null, "Depth", "0"))));
				// Depth 1 adds the folder's direct children but not b.txt, which sits one level
				// deeper.
				Assert.Equal(new[] { "/d/", "/d/a.txt", "/d/s/" }, Share.HRefs(Share.Xml(share.Send("PROPFIND", "/d/", null, "Depth", "1"))));
				var response = share.Send("PROPFIND", "/d", null, "Depth", "infinity");
				Assert.Equal((HttpStatusCode)207, response.StatusCode);
				// Depth "infinity" walks the whole subtree and answers 207.
				Assert.Equal(new[] { "/d/", "/d/a.txt", "/d/s/", "/d/s/b.txt" }, Share.HRefs(Share.Xml(response)));

				// Requesting named properties puts known ones under a 200 propstat and unknown
				// ones under a 404 propstat. Properties that were not requested, such as
				// displayname, are left out.
				var doc = Share.Xml(share.Send("PROPFIND", "/d/a.txt", "<D:propfind xmlns:D=\"DAV:\"><D:prop><D:getcontentlength/><D:unknown/></D:prop></D:propfind>"));
				Assert.Equal("5", doc.Descendants(Share.Dav + "getcontentlength").Single().Value);
				Assert.Equal("HTTP/1.1 200 OK", Share.StatusOf(doc, Share.Dav + "getcontentlength"));
				Assert.Equal("HTTP/1.1 404 Not Found", Share.StatusOf(doc, Share.Dav + "unknown"));
				Assert.Empty(doc.Descendants(Share.Dav + "displayname"));

				doc = Share.Xml(share.Send("PROPFIND", "/d/a.txt", "<D:propfind xmlns:D=\"DAV:\"><D:propname/></D:propfind>"));
				// A propname request lists property names with empty values, including the
				// Win32FileAttributes property.
				Assert.Equal("", doc.Descendants(Share.Dav + "getcontentlength").Single().Value);
				Assert.Equal("", doc.Descendants(MethodTests.Attributes).Single().Value);

				// A propfind body that is not well-formed XML is refused with 403.
				Assert.Equal(HttpStatusCode.Forbidden, share.Send("PROPFIND", "/d", "<D:propfind").StatusCode);
				Assert.Equal(HttpStatusCode.NotFound, share.Send("PROPFIND", "/x").StatusCode);

				share.Write("e f/g #%.txt", "hello");
				// Hrefs come back percent-encoded: a space becomes %20, "#" becomes %23 and "%"
				// becomes %25.
				Assert.Equal(new[] { "/e%20f/", "/e%20f/g%20%23%25.txt" }, Share.HRefs(Share.Xml(share.Send("PROPFIND", "/e%20f", null, "Depth", "1"))));
			}
		}

		[Fact]
		public void ProppatchSetsAttributesAndRenames()
		{
			using (var share = new Share())
			{
				var full = share.Write("a.txt", "hello");
				var doc = Share.Xml(share.Send("PROPPATCH", "/a.txt", string.Format(MethodTests.Update, "<Z:Win32FileAttributes>00000001</Z:Win32FileAttributes>")));
				Assert.Equal("HTTP/1.1 200 OK", Share.StatusOf(doc, MethodTests.Attributes));
				doc = Share.Xml(share.Send("PROPFIND", "/a.txt", null, "Depth", "0"));
				// The value read back by PROPFIND still has the low bit that the patch set,
				// alongside other bits that the server reports.
				Assert.Equal("00000081", doc.Descendants(MethodTests.Attributes).Single().Value);
				// Once the file is read-only, PUT is refused with 403 and the content stays
				// "hello".
				Assert.Equal(HttpStatusCode.Forbidden, share.Send("PUT", "/a.txt", "other").StatusCode);
				Assert.Equal("hello", File.ReadAllText(full));

				share.Write("b.txt", "hello");
				var response = share.Send("PROPPATCH", "/b.txt", string.Format(MethodTests.Update, "<D:displayname>c.txt</D:displayname>"));
				Assert.Equal((HttpStatusCode)207, response.StatusCode);
				// A displayname patch renames the file in its folder, and the 207 answer's href is
				// the new path.
				Assert.Equal(new[] { "/c.txt" }, Share.HRefs(Share.Xml(response)));
				Assert.True(File.Exists(share.Disk("c.txt")));
				Assert.False(File.Exists(share.Disk("b.txt")));
			}
		}

		[Fact]
		public void ProppatchAppliesNothingWhenAPropertyFails()
		{
			using (var share = new Share())
			{
				var full = share.Write("b.txt", "hello");
				share.Write("c.txt", "hello");
				var doc = Share.Xml(share.Send("PROPPATCH", "/b.txt", string.Format(MethodTests.Update, "<D:getcontentlength>1</D:getcontentlength><D:displayname>d.txt</D:displayname>")));
				// getcontentlength cannot be set, so it fails with 403. The displayname in the
				// same request then fails with 424, and no rename happens.
				Assert.Equal("HTTP/1.1 403 Forbidden", Share.StatusOf(doc, Share.Dav + "getcontentlength"));
				Assert.Equal("HTTP/1.1 424 Failed Dependency", Share.StatusOf(doc, Share.Dav + "displayname"));
				Assert.True(File.Exists(full));
				Assert.False(File.Exists(share.Disk("d.txt")));

				doc = Share.Xml(share.Send("PROPPATCH", "/b.txt", string.Format(MethodTests.Update, "<Z:Win32FileAttributes>00000001</Z:Win32FileAttributes><D:displayname>c.txt</D:displayname>")));
				// Renaming onto the existing c.txt fails with 409. The attribute change in the
				// same request fails with 424 and is not applied, so b.txt stays writable and
				// c.txt keeps its content.
				Assert.Equal("HTTP/1.1 409 Conflict", Share.StatusOf(doc, Share.Dav + "displayname"));
				Assert.Equal("HTTP/1.1 424 Failed Dependency", Share.StatusOf(doc, MethodTests.Attributes));
				Assert.False(new FileInfo(full).IsReadOnly);
				Assert.Equal("hello", File.ReadAllText(share.Disk("c.txt")));

				// PROPPATCH on a missing file answers 404.
				Assert.Equal(HttpStatusCode.NotFound, share.Send("PROPPATCH", "/x.txt", string.Format(MethodTests.Update, "")).StatusCode);
				// A proppatch body that is not well-formed XML answers 409, whereas PROPFIND
				// answers 403 for the same kind of body.
				Assert.Equal(HttpStatusCode.Conflict, share.Send("PROPPATCH", "/b.txt", "<D:propertyupdate").StatusCode);
			}
		}

		[Fact]
		public void CopyCopiesFilesAndFolders()
		{
			using (var share = new Share())
			{
				share.Write("a.txt", "one");
				var url = share.Server.Url;
				// The Destination may be an absolute URL on this server; a copy to a new name
				// answers 201.
				Assert.Equal(HttpStatusCode.Created, share.Send("COPY", "/a.txt", null, "Destination", url + "b.txt").StatusCode);
				Assert.Equal("one", File.ReadAllText(share.Disk("b.txt")));
				File.WriteAllText(share.Disk("b.txt"), "two");
				// A Destination given as a bare path is accepted too, and replacing an existing
				// file answers 204.
				Assert.Equal(HttpStatusCode.NoContent, share.Send("COPY", "/a.txt", null, "Destination", "/b.txt").StatusCode);
				Assert.Equal("one", File.ReadAllText(share.Disk("b.txt")));
				File.WriteAllText(share.Disk("b.txt"), "two");
				// "Overwrite: F" forbids replacing, so the copy answers 412 and b.txt keeps "two".
				Assert.Equal(HttpStatusCode.PreconditionFailed, share.Send("COPY", "/a.txt", null, "Destination", "/b.txt", "Overwrite", "F").StatusCode);
				Assert.Equal("two", File.ReadAllText(share.Disk("b.txt")));

				share.Write("d/s/c.txt", "three");
				// Copying a folder also copies its whole subtree, and the source stays in place.
				Assert.Equal(HttpStatusCode.Created, share.Send("COPY", "/d", null, "Destination", "/e").StatusCode);
				Assert.Equal("three", File.ReadAllText(share.Disk("e/s/c.txt")));
				Assert.True(File.Exists(share.Disk("d/s/c.txt")));
				// Depth 0 copies only the folder itself, so "f" is created empty.
				Assert.Equal(HttpStatusCode.Created, share.Send("COPY", "/d", null, "Destination", "/f", "Depth", "0").StatusCode);
				Assert.Empty(Directory.EnumerateFileSystemEntries(share.Disk("f")));

				var port = Server.GetFreePort();
				// A Destination on another host and port answers 502, and nothing is written.
				Assert.Equal(HttpStatusCode.BadGateway, share.Send("COPY", "/a.txt", null, "Destination", "http://localhost:" + port + "/g.txt").StatusCode);
				Assert.False(File.Exists(share.Disk("g.txt")));

				// The Destination header is decoded once, so "%2520" yields a file literally named
				// "b%20c.txt".
				Assert.Equal(HttpStatusCode.Created, share.Send("COPY", "/a.txt", null, "Destination", "/b%2520c.txt").StatusCode);
				Assert.Equal("one", File.ReadAllText(share.Disk("b%20c.txt")));

				// The root is copied into its own subtree once, without copying the copy again.
				Assert.Equal(HttpStatusCode.Created, share.Send("COPY", "/", null, "Destination", "/r").StatusCode);
				Assert.Equal("three", File.ReadAllText(share.Disk("r/d/s/c.txt")));
				Assert.False(Directory.Exists(share.Disk("r/r")));
			}
		}

		[Fact]
		public void MoveMovesFilesAndFolders()
		{
			using (var share = new Share())
			{
				share.Write("a.txt", "one");
				share.Write("d/s/c.txt", "three");
				// Moving a file into an existing folder answers 201 and removes the source.
				Assert.Equal(HttpStatusCode.Created, share.Send("MOVE", "/a.txt", null, "Destination", "/d/b.txt").StatusCode);
				Assert.False(File.Exists(share.Disk("a.txt")));
				Assert.Equal("one", File.ReadAllText(share.Disk("d/b.txt")));

				// Moving a folder carries its whole subtree to the new path.
				Assert.Equal(HttpStatusCode.Created, share.Send("MOVE", "/d", null, "Destination", "/e").StatusCode);
				Assert.False(Directory.Exists(share.Disk("d")));
				Assert.Equal("one", File.ReadAllText(share.Disk("e/b.txt")));
				Assert.Equal("three", File.ReadAllText(share.Disk("e/s/c.txt")));

				// A folder cannot be moved into its own subtree, so the answer is 409.
				Assert.Equal(HttpStatusCode.Conflict, share.Send("MOVE", "/e", null, "Destination", "/e/s/e").StatusCode);
				// The root cannot be moved: the answer is 405, the tree stays in place and nothing
				// is created at "/x".
				Assert.Equal(HttpStatusCode.MethodNotAllowed, share.Send("MOVE", "/", null, "Destination", "/x").StatusCode);
				Assert.True(File.Exists(share.Disk("e/s/c.txt")));
				Assert.False(Directory.Exists(share.Disk("x")));

				share.Write("x%20y.txt", "four");
				// The source path is decoded once, so "%2520" names the file "x%20y.txt".
				Assert.Equal(HttpStatusCode.Created, share.Send("MOVE", "/x%2520y.txt", null, "Destination", "/z.txt").StatusCode);
				Assert.Equal("four", File.ReadAllText(share.Disk("z.txt")));
			}
		}

		[Fact]
		public void LockAnswersAToken()
		{
			using (var share = new Share())
			{
				share.Write("a.txt", "one");
				// An exclusive write lock on an existing file answers 200 with an XML body.
				var response = share.Send("LOCK", "/a.txt", MethodTests.Lock);
				Assert.Equal(HttpStatusCode.OK, response.StatusCode);
				var doc = Share.Xml(response);
				var token = doc.Descendants(Share.Dav + "locktoken").Single().Element(Share.Dav + "href").Value;
				// The Lock-Token header carries the same token as the body's locktoken href,
				// wrapped in angle brackets.
				Assert.Equal("<" + token + ">", response.Headers.GetValues("Lock-Token").Single());
				Assert.Single(doc.Descendants(Share.Dav + "lockscope").Elements(Share.Dav + "exclusive"));
				Assert.Equal("someone", doc.Descendants(Share.Dav + "owner").Single().Value);
				// A LOCK without a lockinfo body is refused with 403.
				Assert.Equal(HttpStatusCode.Forbidden, share.Send("LOCK", "/a.txt").StatusCode);
				// Locking a missing file answers 404.
				Assert.Equal(HttpStatusCode.NotFound, share.Send("LOCK", "/b.txt", MethodTests.Lock).StatusCode);
			}
		}

		[Fact]
		public void UnlockAnswersExistingPaths()
		{
			using (var share = new Share())
			{
				share.Write("a.txt", "one");
				// UNLOCK succeeds with 204 on any existing path, even though no lock token is
				// sent, and answers 404 for a missing one.
				Assert.Equal(HttpStatusCode.NoContent, share.Send("UNLOCK", "/a.txt").StatusCode);
				Assert.Equal(HttpStatusCode.NotFound, share.Send("UNLOCK", "/b.txt").StatusCode);
			}
		}
	}
}
