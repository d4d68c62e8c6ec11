/*
 * Holds the XML names and prebuilt elements that the handlers use in WebDAV bodies, all in the
 * "DAV:" namespace except Attributes. It also creates the empty multistatus document that each XML
 * response starts from. Names and elements are built once by the type initializer, and the
 * elements are shared across requests.
 */
using System.Net;
using System.Security.Principal;
using System.Text;
using System.Xml.Linq;

namespace Dranovel.DavServer
{
	internal static class XmlConstants
	{
		/// <summary>
		/// Namespace of every DAV element built here; CreateXml binds it to the prefix D.
		/// </summary>
		private static XNamespace space = "DAV:";

		static XmlConstants()
		{
			XmlConstants.SupportedLock = null;

			// Adding an element that already has a parent makes LINQ to XML add a copy, so these
			// shared instances can go into each response.
			XmlConstants.LockType = new XElement(XmlConstants.space + "locktype", new XElement(XmlConstants.space + "write"));
			// LockMethod adds Depth and Timeout as they are, so every lock reports infinite depth
			// and timeout.
			XmlConstants.Depth = new XElement(XmlConstants.space + "depth", "infinity");
			XmlConstants.Timeout = new XElement(XmlConstants.space + "timeout", "Infinite");
			XmlConstants.Collection = new XElement(XmlConstants.space + "collection");
			XmlConstants.Protected = new XElement(XmlConstants.space + "cannot-modify-protected-property");

			XmlConstants.PropFind = XmlConstants.space + "propfind";
			XmlConstants.PropName = XmlConstants.space + "propname";
			XmlConstants.AllProp = XmlConstants.space + "allprop";
			XmlConstants.PropertyUpdate = XmlConstants.space + "propertyupdate";
			XmlConstants.Set = XmlConstants.space + "set";
			XmlConstants.Remove = XmlConstants.space + "remove";
			XmlConstants.Created = XmlConstants.space + "creationdate";
			XmlConstants.Name = XmlConstants.space + "displayname";
			XmlConstants.Length = XmlConstants.space + "getcontentlength";
			XmlConstants.ContentType = XmlConstants.space + "getcontenttype";
			XmlConstants.ETag = XmlConstants.space + "getetag";
			XmlConstants.Modified = XmlConstants.space + "getlastmodified";
			XmlConstants.ResourceType = XmlConstants.space + "resourcetype";
			XmlConstants.Lock = XmlConstants.space + "supportedlock";

			XmlConstants.MultiStatus = XmlConstants.space + "multistatus";
			XmlConstants.Response = XmlConstants.space + "response";
			XmlConstants.HRef = XmlConstants.space + "href";
			XmlConstants.PropStat = XmlConstants.space + "propstat";
			XmlConstants.Prop = XmlConstants.space + "prop";
			XmlConstants.Status = XmlConstants.space + "status";
			XmlConstants.Error = XmlConstants.space + "error";
			XmlConstants.LockInfo = XmlConstants.space + "lockinfo";
			XmlConstants.LockScope = XmlConstants.space + "lockscope";
			XmlConstants.Exclusive = XmlConstants.space + "exclusive";
			XmlConstants.Shared = XmlConstants.space + "shared";
			XmlConstants.Owner = XmlConstants.space + "owner";
			XmlConstants.LockToken = XmlConstants.space + "locktoken";
			XmlConstants.LockRoot = XmlConstants.space + "lockroot";
			XmlConstants.LockDiscovery = XmlConstants.space + "lockdiscovery";
			XmlConstants.ActiveLock = XmlConstants.space + "activelock";

			// XNamespace plus a string yields an XName, so Attributes is the element
			// Win32FileAttributes in the urn:schemas-microsoft-com: namespace.
			XmlConstants.Attributes = (XNamespace)"urn:schemas-microsoft-com:" + "Win32FileAttributes";

			// Gets two lockentry children, one with exclusive and one with shared scope, both with
			// a write locktype.
			XmlConstants.SupportedLock = new XElement(XmlConstants.space + "supportedlock");

			var lockEntry = new XElement
				(
					XmlConstants.space + "lockentry",
					new XElement
					(
						XmlConstants.space + "lockscope",
						new XElement
						(
							XmlConstants.space + "exclusive"
						)
					),
					new XElement
					(
						XmlConstants.space + "locktype",
						new XElement
						(
							XmlConstants.space + "write"
						)
					)
				);
			XmlConstants.SupportedLock.Add(lockEntry);
			lockEntry = new XElement
				(
					XmlConstants.space + "lockentry",
					new XElement
					(
						XmlConstants.space + "lockscope",
						new XElement
						(
							XmlConstants.space + "shared"
						)
					),
					new XElement
					(
						XmlConstants.space + "locktype",
						new XElement
						(
							XmlConstants.space + "write"
						)
					)
				);
			XmlConstants.SupportedLock.Add(lockEntry);

			XmlConstants.LockType = new XElement(XmlConstants.space + "locktype", new XElement(XmlConstants.space + "write"));
		}

		public static XElement SupportedLock { get; }

		public static XElement LockType { get; }

		public static XElement Depth { get; }

		public static XElement Timeout { get; }

		public static XElement Collection { get; }

		public static XElement Protected { get; }

		public static XName PropFind { get; }

		public static XName PropName { get; }

		public static XName AllProp { get; }

		public static XName PropertyUpdate { get; }

		public static XName Set { get; }

		public static XName Remove { get; }

		public static XName Created { get; }

		public static XName Name { get; }

		public static XName Length { get; }

		public static XName ContentType { get; }

		public static XName ETag { get; }

		public static XName Modified { get; }

		public static XName ResourceType { get; }

		/// <summary>
		/// The supportedlock name, the same name SupportedLock's element carries.
		/// </summary>
		public static XName Lock { get; }

		public static XName MultiStatus { get; }

		public static XName Response { get; }

		public static XName HRef { get; }

		public static XName PropStat { get; }

		public static XName Prop { get; }

		public static XName Status { get; }

		public static XName Error { get; }

		public static XName LockInfo { get; }

		public static XName LockScope { get; }

		public static XName Exclusive { get; }

		public static XName Shared { get; }

		public static XName Owner { get; }

		public static XName LockToken { get; }

		public static XName LockRoot { get; }

		public static XName LockDiscovery { get; }

		public static XName ActiveLock { get; }

		public static XName Attributes { get; }

		/// <summary>
		/// Sets the response's Content-Type to XML with a quoted UTF-8 charset. Returns a document
		/// with a standalone UTF-8 declaration and an empty multistatus root, which saves as
		/// &lt;D:multistatus xmlns:D="DAV:"&gt; because D is declared for DAV:. Callers add
		/// children and may rename the root, as LOCK does.
		/// </summary>
		public static XDocument CreateXml(HttpListenerContext context)
		{
			context.Response.ContentType = "application/xml; charset=" + "\"" + Encoding.UTF8.WebName + "\"";

			var doc = new XDocument(new XDeclaration("1.0", Encoding.UTF8.WebName, "yes"));
			doc.Add
			(
				new XElement
				(
					XmlConstants.MultiStatus,
					new XAttribute(XNamespace.Xmlns + "D", XmlConstants.space.NamespaceName)
				)
			);

			return doc;
		}
	}
}
