/*
 * Answers LOCK by parsing the body into Parameters. It then returns a lockdiscovery document
 * describing a write lock with infinite depth and timeout, the requested scope and owner, this
 * handler's token and the lock root, and sets a Lock-Token header. Handle keeps no record of the
 * locks it grants. A body that fails to parse gives 403 and a missing node gives 404.
 */
using System;
using System.Xml;
using System.Xml.Linq;

namespace Dranovel.DavServer.Methods
{
	internal class LockMethod : HttpMethod
	{
		private class Parameters
		{
			/// <summary>
			/// Directory URLs gain a trailing slash for lockroot when they lack one. A body without
			/// lockinfo still counts, with defaults of shared scope and no owner. An unparsable body
			/// throws, and the caller answers 403.
			/// </summary>
			public Parameters(System.Net.HttpListenerContext context, Server server)
			{
				this.Url = context.Request.Url.AbsoluteUri;
				this.Node = server.Bridge.GetNode
				(
					HttpMethod.Combine
					(
						HttpMethod.GetPathElements(server.Home),
						HttpMethod.GetPathElements(Uri.UnescapeDataString(context.Request.Url.AbsolutePath))
					)
				);
				if ((this.Node != null) && (this.Node is IDirectory) && !this.Url.EndsWith("/"))
				{
					this.Url = this.Url + "/";
				}

				// DTDs are refused and no resolver is used, so a body carrying a DTD throws and
				// ends in 403. An empty body has no root element and throws as well.
				var settings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null };
				var doc = default(XDocument);
				using (var reader = XmlReader.Create(context.Request.InputStream, settings))
				{
					doc = XDocument.Load(reader);
				}
				var lockInfo = doc.Element(XmlConstants.LockInfo);
				if (lockInfo == null)
				{
					return;
				}
				var scope = lockInfo.Element(XmlConstants.LockScope);
				if (scope != null)
				{
					if (scope.Element(XmlConstants.Exclusive) != null)
					{
						this.Exclusive = true;
					}
				}
				var owner = lockInfo.Element(XmlConstants.Owner);
				if (owner != null)
				{
					// Only an href inside owner is kept; any other owner content is dropped.
					var href = owner.Element(XmlConstants.HRef);
					if (href != null)
					{
						this.Owner = href.Value;
					}
				}
			}

			public INode Node { get; }

			public string Url { get; }

			public bool Exclusive { get; }

			public string Owner { get; }
		}

		/// <summary>
		/// Made once per handler instance; Server keeps one instance per method, so every LOCK it
		/// answers carries the same token.
		/// </summary>
		private string token = "urn:uuid:" + Guid.NewGuid().ToString("D");

		public override string Name { get; } = "LOCK";

		public override void Handle(System.Net.HttpListenerContext context, Server server)
		{
			var parameters = default(Parameters);
			try
			{
				parameters = new Parameters(context, server);
			}
			catch
			{
				Server.SetForbiddenStatus(context);
				return;
			}
			if (parameters.Node == null)
			{
				Server.SetNotFoundStatus(context);
				return;
			}

			// Children go in the order they appear in the response: locktype, lockscope, depth,
			// owner, timeout, locktoken, lockroot.
			var active = new XElement(XmlConstants.ActiveLock);
			active.Add(XmlConstants.LockType);
			if (parameters.Exclusive)
			{
				active.Add(new XElement(XmlConstants.LockScope, new XElement(XmlConstants.Exclusive)));
			}
			else
			{
				active.Add(new XElement(XmlConstants.LockScope, new XElement(XmlConstants.Shared)));
			}
			active.Add(XmlConstants.Depth);
			if (!string.IsNullOrEmpty(parameters.Owner))
			{
				active.Add(new XElement(XmlConstants.Owner, new XElement(XmlConstants.HRef, parameters.Owner)));
			}
			active.Add(XmlConstants.Timeout);
			active.Add(new XElement(XmlConstants.LockToken, new XElement(XmlConstants.HRef, token)));
			active.Add(new XElement(XmlConstants.LockRoot, new XElement(XmlConstants.HRef, parameters.Url)));

			var doc = XmlConstants.CreateXml(context);
			// The multistatus root from CreateXml is renamed to prop, giving a
			// prop/lockdiscovery/activelock body.
			doc.Root.Name = XmlConstants.Prop;
			doc.Root.Add
			(
				new XElement
				(
					XmlConstants.LockDiscovery,
					active
				)
			);

			context.Response.Headers.Set("Lock-Token", "<" + token + ">");
			Server.SetOkStatus(context);
			doc.Save(context.Response.OutputStream);
		}
	}
}
