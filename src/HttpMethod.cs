/*
 * Shared base for the WebDAV method handlers: each subclass reports its method name and handles
 * one request against a Server. The static helpers split request URLs into path segments, join
 * segments under the server's home path into bridge paths, escape paths for hrefs and build 403
 * multistatus bodies. Deploy serves COPY when copy is true and a move otherwise: it checks the
 * Destination and Overwrite headers and picks the status. For directories it hands off to the
 * private recursive Deploy, which appends each failed path to the caller's list for CreateXml to
 * report.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Xml.Linq;

namespace Dranovel.DavServer
{
	internal abstract class HttpMethod
	{
		/// <summary>
		/// The method token that Server compares against the upper-cased request method, so it must
		/// be upper case to ever be chosen.
		/// </summary>
		public abstract string Name { get; }

		public abstract void Handle(HttpListenerContext context, Server server);

		/// <summary>
		/// An absolute URI gives its decoded LocalPath; a relative one is split exactly as written,
		/// without unescaping.
		/// </summary>
		public static List<string> GetPathElements(Uri url)
		{
			var path = string.Empty;
			if (url.IsAbsoluteUri)
			{
				path = url.LocalPath;
			}
			else
			{
				path = url.OriginalString;
			}
			return HttpMethod.GetPathElements(path);
		}

		/// <summary>
		/// Splits an already decoded path on '/', dropping empty and "." segments, so "/a//b/"
		/// gives ["a","b"] and "" or "/" gives an empty list. A ".." segment drops the one before
		/// it and never climbs above the root, so "/a/../../b" gives ["b"].
		/// </summary>
		public static List<string> GetPathElements(string path)
		{
			var elements = new List<string>();
			foreach (var name in path.Split(new string[] { "/" }, StringSplitOptions.RemoveEmptyEntries))
			{
				if (name == "..")
				{
					if (elements.Count > 0)
					{
						elements.RemoveAt(elements.Count - 1);
					}
				}
				else if (name != ".")
				{
					elements.Add(name);
				}
			}
			return elements;
		}

		/// <summary>
		/// Joins every segment of every sequence behind a leading '/', so (["r"], ["a","b"]) gives
		/// "/r/a/b"; no segments gives "/", and the result never ends in a slash otherwise.
		/// </summary>
		public static string Combine(params IEnumerable<string>[] paths)
		{
			var combined = "/";
			var prefix = "/";
			foreach (var path in paths)
			{
				foreach (var name in path)
				{
					combined = prefix + name;
					prefix = combined + "/";
				}
			}
			return combined;
		}

		/// <summary>
		/// Percent-encodes each segment of a path for an href and keeps the '/' between them, so
		/// "/a b/c#" gives "/a%20b/c%23".
		/// </summary>
		public static string Escape(string path)
		{
			return string.Join("/", Array.ConvertAll(path.Split('/'), Uri.EscapeDataString));
		}

		/// <summary>
		/// Starts from Normal (128); an archiving node gets Archive (32) in its place, then
		/// ReadOnly (1) and Hidden (2) are OR-ed in. A read-only, non-archiving node gives 129; an
		/// archiving hidden node gives 34.
		/// </summary>
		public static int GetAttribute(INode node)
		{
			var value = (int)FileAttributes.Normal;
			if (node.Archiving)
			{
				value = (int)FileAttributes.Archive;
			}
			if (node.ReadOnly)
			{
				value |= (int)FileAttributes.ReadOnly;
			}
			if (node.Hidden)
			{
				value |= (int)FileAttributes.Hidden;
			}
			return value;
		}

		/// <summary>
		/// An empty list writes no body, so the status already set is the whole reply.
		/// </summary>
		public static void CreateXml(HttpListenerContext context, List<string> faileds)
		{
			if (faileds.Count < 1)
			{
				return;
			}
			var doc = XmlConstants.CreateXml(context);
			for (var i = 0; i < faileds.Count; ++i)
			{
				doc.Root.Add
				(
					new XElement
					(
						XmlConstants.Response,
						new XElement(XmlConstants.HRef, HttpMethod.Escape(faileds[i])),
						new XElement(XmlConstants.Status, @"HTTP/1.1 403 Forbidden")
					)
				);
			}
			doc.Save(context.Response.OutputStream);
		}

		/// <summary>
		/// Sets the status and returns the absolute destination URI on success, or null when
		/// refused. Bridge paths are the home segments followed by the decoded request segments.
		/// </summary>
		public static string Deploy(HttpListenerContext context, Server server, bool copy, ref List<string> faileds)
		{
			var target = HttpMethod.GetPathElements(context.Request.Url);
			var root = HttpMethod.GetPathElements(server.Home);
			// Moving the root, which has no segments, is refused with 405; copying it is allowed.
			if (!copy && (target.Count < 1))
			{
				Server.SetMethodNotAllowedStatus(context);
				return null;
			}
			var targetUri = context.Request.Url;
			var targetOld = HttpMethod.Combine(root, HttpMethod.GetPathElements(Uri.UnescapeDataString(targetUri.AbsolutePath)));
			var targetNode = server.Bridge.GetNode(targetOld);
			if (targetNode == null)
			{
				Server.SetNoContentStatus(context);
				return null;
			}

			// The header may be absolute or relative to the request's scheme and authority. A
			// missing header fails both checks and reaches new Uri(null), which throws, so the
			// answer is 403.
			var dest = context.Request.Headers["Destination"];
			var destUri = default(Uri);
			if (Uri.IsWellFormedUriString(dest, UriKind.Absolute))
			{
				destUri = new Uri(dest);
			}
			else if (Uri.IsWellFormedUriString(dest, UriKind.Relative))
			{
				destUri = new Uri(new Uri(targetUri.Scheme + Uri.SchemeDelimiter + targetUri.Authority), dest);
			}
			else
			{
				try
				{
					destUri = new Uri(dest);
				}
				catch
				{
					Server.SetForbiddenStatus(context);
					return null;
				}
			}
			dest = destUri.AbsoluteUri;

			// The destination must name this same host, in any case, and port. Otherwise the
			// response is 502.
			if (!string.Equals(destUri.Host, server.Host, StringComparison.OrdinalIgnoreCase) || (destUri.Port != server.Port))
			{
				Server.SetBadGatewayStatus(context);
				return null;
			}
			if (destUri == targetUri)
			{
				Server.SetForbiddenStatus(context);
				return null;
			}
			var destination = HttpMethod.GetPathElements(destUri);

			// A move into its own subtree gives 409: target ["a"] and destination ["a","b"] match
			// on every target segment, index reaches 1 and the loop ends without a break.
			if (!copy && (destination.Count > target.Count))
			{
				var index = 0;
				for (; index < target.Count; ++index)
				{
					if (target[index] != destination[index])
					{
						break;
					}
				}
				if (index >= target.Count)
				{
					Server.SetConflictStatus(context);
					return null;
				}
			}

			// Parent directories decide between a plain rename and a full move. For a root-level
			// item, and for the root itself, the range is empty, giving "/".
			var targetDir = server.Bridge.GetNode(HttpMethod.Combine(root, target.GetRange(0, Math.Max(target.Count - 1, 0))));
			var destDir = default(INode);
			// Only a root destination leaves destDir null; any other destination needs an existing
			// parent, else 409.
			if (destination.Count > 0)
			{
				destDir = server.Bridge.GetNode(HttpMethod.Combine(root, destination.GetRange(0, destination.Count - 1)));
				if (destDir == null)
				{
					Server.SetConflictStatus(context);
					return null;
				}
			}

			var destNew = HttpMethod.Combine(root, HttpMethod.GetPathElements(Uri.UnescapeDataString(destUri.AbsolutePath)));
			// Catches URIs that differ as written but resolve to the same bridge path.
			if (destNew == targetOld)
			{
				Server.SetForbiddenStatus(context);
				return null;
			}

			var destNode = server.Bridge.GetNode(destNew);
			if (destNode != null)
			{
				// Only "F", in any case, stops an overwrite; a missing header or any other value
				// lets the transfer go ahead.
				var overwrite = context.Request.Headers["Overwrite"];
				if (overwrite != null)
				{
					overwrite = overwrite.ToUpper();
					if (overwrite == "F")
					{
						Server.SetPreconditionFailedStatus(context);
						return null;
					}
				}
			}

			// When the bridge returns the same parent node for both paths, a move becomes a rename
			// of the final segment.
			if (!copy && (targetDir == destDir))
			{
				if (server.Bridge.Rename(targetOld, destination[destination.Count - 1]))
				{
					Server.SetCreatedStatus(context);
					return dest;
				}
				else
				{
					Server.SetForbiddenStatus(context);
					return null;
				}
			}

			if (targetNode is IFile)
			{
				if (destDir == null)
				{
					Server.SetForbiddenStatus(context);
					return null;
				}
				// Read before the transfer so the reply can tell replacement from creation: a file
				// already there gives 204, anything else 201.
				var existing = server.Bridge.GetNode(destNew);
				var result = true;
				if (copy)
				{
					result = server.Bridge.Copy(targetOld, destNew);
				}
				else
				{
					result = server.Bridge.Move(targetOld, destNew);
				}
				if (result)
				{
					if (!(existing is IFile))
					{
						Server.SetCreatedStatus(context);
					}
					else
					{
						Server.SetNoContentStatus(context);
					}
					return dest;
				}
				else
				{
					Server.SetForbiddenStatus(context);
					return null;
				}
			}
			if (!(targetNode is IDirectory))
			{
				Server.SetForbiddenStatus(context);
				return null;
			}
			// Depth 0 copies only the directory itself: a root destination or an existing non-file
			// gives 204, a missing one is created for 201, and an existing file gives 403.
			if (copy && (context.Request.Headers["Depth"] == "0"))
			{
				if (destDir == null)
				{
					Server.SetNoContentStatus(context);
					return dest;
				}
				else if (destNode == null)
				{
					if (server.Bridge.CreateDirectory(destNew))
					{
						Server.SetCreatedStatus(context);
						return dest;
					}
					else
					{
						Server.SetForbiddenStatus(context);
						return null;
					}
				}
				else if (!(destNode is IFile))
				{
					Server.SetNoContentStatus(context);
					return dest;
				}
				else
				{
					Server.SetForbiddenStatus(context);
					return null;
				}
			}

			// Collects each destination directory made in this transfer, so the recursion never
			// deletes one of them as a moved source.
			var moveds = new Dictionary<string, object>();
			Deploy(server.Bridge, targetNode, destNew, copy, ref faileds, ref moveds);
			// Any failure turns the reply into 207; the caller then writes the body from faileds.
			if (faileds.Count > 0)
			{
				Server.SetMultiStatusStatus(context);
			}
			else
			{
				Server.SetCreatedStatus(context);
			}
			return dest;
		}

		/// <summary>
		/// A file is copied or moved unless a directory occupies its destination. A directory has
		/// its destination created or reused, and then each child is deployed beneath it. Failures
		/// are appended to faileds and never stop the siblings.
		/// </summary>
		private static void Deploy(IBridge bridge, INode source, string destination, bool copy, ref List<string> faileds, ref Dictionary<string, object> moveds)
		{
			if (source is IFile)
			{
				var existing = bridge.GetNode(destination) as IDirectory;
				if (existing != null)
				{
					faileds.Add(existing.Path);
					return;
				}

				var result = true;
				if (copy)
				{
					result = bridge.Copy(source.Path, destination);
				}
				else
				{
					result = bridge.Move(source.Path, destination);
				}
				if (!result)
				{
					faileds.Add(destination);
				}

				return;
			}
			else if (source is IDirectory)
			{
				if (destination[destination.Length - 1] != '/')
				{
					destination = destination + "/";
				}
				// Keys are combined from path elements, so moveds lookups compare paths in one form.
				moveds.Add(HttpMethod.Combine(HttpMethod.GetPathElements(destination)), null);

				// The children are listed before the destination is made, so a copy into the
				// source's own subtree does not copy the destination again.
				var children = new List<INode>(bridge.GetNodes(source.Path));
				var node = bridge.GetNode(destination);
				if (node == null)
				{
					if (!bridge.CreateDirectory(destination))
					{
						faileds.Add(destination);
						return;
					}
				}
				else
				{
					if (node is IFile)
					{
						faileds.Add(node.Path);
						return;
					}
					else
					{
						if (!(node is IDirectory))
						{
							if (!bridge.CreateDirectory(destination))
							{
								faileds.Add(destination);
								return;
							}
						}
					}
				}

				var oldCount = faileds.Count;
				for (var i = 0; i < children.Count; ++i)
				{
					var child = children[i];
					// The child's path past the source prefix is appended: source "/r/a/", child
					// "/r/a/x" and destination "/r/b/" give "/r/b/x".
					var next = destination + child.Path.Substring(source.Path.Length);
					Deploy(bridge, child, next, copy, ref faileds, ref moveds);
				}

				// On a move the source directory is deleted only if no failure was added while its
				// children were handled, and never when it is itself a destination made in this
				// transfer.
				if (!copy && (faileds.Count <= oldCount) && !moveds.ContainsKey(HttpMethod.Combine(HttpMethod.GetPathElements(source.Path))))
				{
					bridge.Delete(source.Path);
				}

				return;
			}
			else
			{
				return;
			}
		}
	}
}
