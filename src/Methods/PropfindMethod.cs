/*
 * Answers PROPFIND with a multistatus XML listing of a file or a directory tree. The nested
 * Parameters class is built first from the request: it resolves the target through the bridge,
 * reads the Depth header and turns the body into flags for the properties to report. Handle then
 * writes one response per node, directly for a file, or through SetProperties for a directory,
 * which walks children down to the depth limit. Requested names the code does not know come back
 * in a separate 404 propstat.
 */
namespace Dranovel.DavServer.Methods
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Net;
    using System.Xml.Linq;

    internal class PropfindMethod : HttpMethod
    {
        /// <summary>
        /// Sortable date-time text for the creation property; GetCreationString passes only UTC
        /// values, so the K specifier ends the text with Z.
        /// </summary>
        private const string Format = "yyyy'-'MM'-'dd'T'HH':'mm':'ssK";

        /// <summary>
        /// Floor for every reported timestamp: earlier values, including the default DateTime, are
        /// raised to it after conversion to UTC.
        /// </summary>
        private static DateTime Minimum { get; } = new DateTime(1901, 1, 1, 0, 0, 0, DateTimeKind.Utc);

        public PropfindMethod()
        {
        }

        public override string Name { get; } = "PROPFIND";

        /// <summary>
        /// Parsed form of one PROPFIND request, fixed in the constructor; any exception thrown
        /// here, such as for malformed XML, becomes 403 in Handle.
        /// </summary>
        private class Parameters
        {
            public Parameters(HttpListenerContext context, Server server)
            {
                // Joins the server home with the decoded request path. A trailing slash is
                // stripped from Path, which becomes the base of every href, but the node is looked
                // up with the untrimmed path.
                var path = Combine(GetPathElements(server.Home), GetPathElements(Uri.UnescapeDataString(context.Request.Url.AbsolutePath)));
                this.Path = path;
                if (path[path.Length - 1] == '/')
                {
                    this.Path = path.Substring(0, path.Length - 1);
                }

                this.Bridge = server.Bridge;
                this.Target = this.Bridge.GetNode(path);

                // Depth stays at 2 (unlimited recursion) when the header is missing or holds
                // anything other than 0 or 1, such as infinity.
                switch (context.Request.Headers["Depth"])
                {
                default:
                    break;
                case "0":
                    this.Depth = 0;
                    break;
                case "1":
                    this.Depth = 1;
                    break;
                }

                var reader = new StreamReader(context.Request.InputStream);
                var xml = reader.ReadToEnd();
                reader.Close();

                // An empty body is treated like allprop: every known property is reported.
                if (string.IsNullOrEmpty(xml))
                {
                    this.Created = true;
                    this.Name = true;
                    this.ResourceType = true;
                    this.Lock = true;
                    this.Length = true;
                    this.ContentType = true;
                    this.ETag = true;
                    this.Modified = true;
                    this.Attributes = true;
                    return;
                }

                // A body whose root is not propfind leaves all flags false, so each response
                // carries an empty 200 propstat and no 404 propstat.
                var element = XDocument.Parse(xml).Element(XmlConstants.PropFind);
                if (element == null)
                {
                    return;
                }

                // propname asks only for property names, so only Names is set; the output code
                // checks Names before any other flag.
                if (element.Element(XmlConstants.PropName) != null)
                {
                    this.Names = true;
                    return;
                }

                if (element.Element(XmlConstants.AllProp) != null)
                {
                    this.Created = true;
                    this.Name = true;
                    this.ResourceType = true;
                    this.Lock = true;
                    this.Length = true;
                    this.ContentType = true;
                    this.ETag = true;
                    this.Modified = true;
                    this.Attributes = true;
                    return;
                }

                // Without allprop or propname, only the properties listed under prop are reported.
                element = element.Element(XmlConstants.Prop);
                if (element == null)
                {
                    return;
                }

                // The dictionary serves as a set of requested names; Add throws when a name
                // appears twice, and Handle turns that into 403.
                var names = new Dictionary<XName, object>();
                foreach (var i in element.Elements())
                {
                    names.Add(i.Name, null);
                }

                // Each known name is removed from the set when its flag is raised, so the names
                // left afterwards are the ones answered with 404.
                XName name = XmlConstants.Created;
                if (names.ContainsKey(name))
                {
                    this.Created = true;
                    names.Remove(name);
                }

                name = XmlConstants.Name;
                if (names.ContainsKey(name))
                {
                    this.Name = true;
                    names.Remove(name);
                }

                name = XmlConstants.Length;
                if (names.ContainsKey(name))
                {
                    this.Length = true;
                    names.Remove(name);
                }

                name = XmlConstants.ContentType;
                if (names.ContainsKey(name))
                {
                    this.ContentType = true;
                    names.Remove(name);
                }

                name = XmlConstants.ETag;
                if (names.ContainsKey(name))
                {
                    this.ETag = true;
                    names.Remove(name);
                }

                name = XmlConstants.Modified;
                if (names.ContainsKey(name))
                {
                    this.Modified = true;
                    names.Remove(name);
                }

                name = XmlConstants.ResourceType;
                if (names.ContainsKey(name))
                {
                    this.ResourceType = true;
                    names.Remove(name);
                }

                name = XmlConstants.Lock;
                if (names.ContainsKey(name))
                {
                    this.Lock = true;
                    names.Remove(name);
                }

                name = XmlConstants.Attributes;
                if (names.ContainsKey(name))
                {
                    this.Attributes = true;
                    names.Remove(name);
                }

                // For example, a prop section naming Created and one unknown property sets Created
                // and leaves only the unknown name here.
                this.Ignoreds = new List<XName>(names.Keys);
            }

            /// <summary>
            /// Defaults to a shared empty list, so no 404 propstat is written unless a prop section
            /// named unknown properties.
            /// </summary>
            public IReadOnlyList<XName> Ignoreds { get; } = emptyNames;

            /// <summary>
            /// 0 reports only the target, 1 adds its direct children, and 2 recurses without limit.
            /// </summary>
            public int Depth { get; } = 2;

            public IBridge Bridge { get; }

            public string Path { get; }

            public INode Target { get; }

            /// <summary>
            /// Set for propname: responses list empty property elements instead of values.
            /// </summary>
            public bool Names { get; }

            public bool Created { get; }

            public bool Name { get; }

            public bool Length { get; }

            public bool ContentType { get; }

            public bool ETag { get; }

            public bool Modified { get; }

            public bool ResourceType { get; }

            public bool Lock { get; }

            public bool Attributes { get; }

            private static IReadOnlyList<XName> emptyNames = new List<XName>();
        }

        /// <summary>
        /// Parameters is built before any status is set, so a parse failure leaves 403 as the only
        /// status.
        /// </summary>
        public override void Handle(HttpListenerContext context, Server server)
        {
            PropfindMethod.Parameters parameters = null;
            try
            {
                parameters = new PropfindMethod.Parameters(context, server);
            }
            catch
            {
                Server.SetForbiddenStatus(context);
                return;
            }

            Server.SetMultiStatusStatus(context);

            var doc = XmlConstants.CreateXml(context);
            var file = parameters.Target as IFile;
            if (file == null)
            {
                var directory = parameters.Target as IDirectory;
                // A missing node, or one that is neither a file nor a directory, switches the
                // status to 404 and returns before the document is saved.
                if (directory == null)
                {
                    Server.SetNotFoundStatus(context);
                    return;
                }

                this.SetProperties(doc.Root, parameters, parameters.Path, directory, 0);
            }
            else
            {
                this.AddFileProperties(doc.Root, parameters, parameters.Path, file);
            }

            // The document is written only after the whole tree is collected, so the body is a
            // single multistatus document.
            doc.Save(context.Response.OutputStream);
        }

        /// <summary>
        /// Takes the creation time of a directory or file (Minimum for any other node), converts
        /// non-UTC values to UTC, clamps the result to Minimum and formats it with Format.
        /// </summary>
        private static string GetCreationString(INode node)
        {
            var value = Minimum;
            var directory = node as IDirectory;
            if (directory == null)
            {
                var file = node as IFile;
                if (file != null)
                {
                    value = file.Creation;
                }
            }
            else
            {
                value = directory.Creation;
            }

            // Local or unspecified values are converted first, so the comparison with Minimum is
            // between UTC times.
            if (value.Kind != DateTimeKind.Utc)
            {
                value = value.ToUniversalTime();
            }

            if (value < Minimum)
            {
                value = Minimum;
            }

            return value.ToString(Format);
        }

        /// <summary>
        /// Uses the same conversion and clamp as GetCreationString, but for the modification time
        /// and in RFC 1123 form through the r specifier; a null file yields Minimum.
        /// </summary>
        private static string GetModificationString(IFile file)
        {
            var value = Minimum;
            if (file != null)
            {
                value = file.Modification;
            }

            if (value.Kind != DateTimeKind.Utc)
            {
                value = value.ToUniversalTime();
            }

            if (value < Minimum)
            {
                value = Minimum;
            }

            return value.ToString("r");
        }

        /// <summary>
        /// Adds the directory entry, then recurses into its children. level is the depth of this
        /// directory below the target, which is 0.
        /// </summary>
        private void SetProperties(XElement multistatus, Parameters parameters, string path, IDirectory directory, int level)
        {
            this.AddDirectoryProperties(multistatus, parameters, path, directory);
            // With Depth 0, the method returns after the target at level 0. With Depth 1, children
            // are listed at level 1, and each child directory returns after its own entry. With
            // Depth 2, the method never returns here, so the walk covers the whole subtree.
            if (parameters.Depth < 2 && level >= parameters.Depth)
            {
                return;
            }

            var next = level + 1;
            foreach (var i in parameters.Bridge.GetNodes(directory.Path))
            {
                var file = i as IFile;
                if (file == null)
                {
                    var child = i as IDirectory;
                    if (child != null)
                    {
                        // Child hrefs are built by appending "/name" to the parent's href path,
                        // not from the node's own Path, and are encoded when they are written.
                        this.SetProperties(multistatus, parameters, path + "/" + child.Name, child, next);
                    }
                }
                else
                {
                    this.AddFileProperties(multistatus, parameters, path + "/" + file.Name, file);
                }
            }
        }

        /// <summary>
        /// Appends one response for a file: a 200 propstat with the requested properties in a fixed
        /// order, followed by a 404 propstat when unknown names were requested.
        /// </summary>
        private void AddFileProperties(XElement multistatus, Parameters parameters, string path, IFile file)
        {
            XElement pro = new XElement(XmlConstants.Prop);
            // For propname, all nine file property names are returned as empty elements.
            if (parameters.Names == true)
            {
                pro.Add(new XElement(XmlConstants.Created));
                pro.Add(new XElement(XmlConstants.Name));
                pro.Add(new XElement(XmlConstants.Length));
                pro.Add(new XElement(XmlConstants.ContentType));
                pro.Add(new XElement(XmlConstants.ETag));
                pro.Add(new XElement(XmlConstants.Modified));
                pro.Add(new XElement(XmlConstants.ResourceType));
                pro.Add(new XElement(XmlConstants.Lock));
                pro.Add(new XElement(XmlConstants.Attributes));
            }
            else
            {
                if (parameters.Created == true)
                {
                    pro.Add(new XElement(XmlConstants.Created, GetCreationString(file)));
                }
                if (parameters.Name == true)
                {
                    pro.Add(new XElement(XmlConstants.Name, file.Name));
                }
                if (parameters.Length == true)
                {
                    pro.Add(new XElement(XmlConstants.Length, file.Length));
                }
                if (parameters.ContentType == true)
                {
                    pro.Add(new XElement(XmlConstants.ContentType, file.Type));
                }
                if (parameters.ETag == true)
                {
                    // The ETag is the raw tick count of the modification time, without the UTC
                    // conversion or the clamp applied to the modified property.
                    pro.Add(new XElement(XmlConstants.ETag, file.Modification.Ticks));
                }
                if (parameters.Modified == true)
                {
                    pro.Add(new XElement(XmlConstants.Modified, GetModificationString(file)));
                }
                if (parameters.ResourceType == true)
                {
                    pro.Add(new XElement(XmlConstants.ResourceType));
                }
                if (parameters.Lock == true)
                {
                    pro.Add(XmlConstants.SupportedLock);
                }
                if (parameters.Attributes == true)
                {
                    // The attribute bits are written as eight uppercase hex digits; for example,
                    // 33 becomes 00000021.
                    pro.Add(new XElement(XmlConstants.Attributes, GetAttribute(file).ToString("X8")));
                }
            }

            var status = new XElement(XmlConstants.Status, "HTTP/1.1 200 OK");
            var response = new XElement(
                XmlConstants.Response,
                new XElement(XmlConstants.HRef, Escape(path)),
                new XElement(XmlConstants.PropStat, pro, status));

            // Unknown requested names go into a second propstat with 404, so a request for one
            // custom property produces a response with both a 200 and a 404 propstat.
            if (parameters.Ignoreds.Count > 0)
            {
                pro = new XElement(XmlConstants.Prop);
                for (int i = 0; i < parameters.Ignoreds.Count; i++)
                {
                    pro.Add(new XElement(parameters.Ignoreds[i]));
                }

                status = new XElement(XmlConstants.Status, "HTTP/1.1 404 Not Found");
                response.Add(new XElement(XmlConstants.PropStat, pro, status));
            }

            multistatus.Add(response);
        }

        /// <summary>
        /// Works like AddFileProperties for a directory, but only five properties apply: the
        /// length, content type, ETag and modified flags are never read here, and their names
        /// appear in neither propstat.
        /// </summary>
        private void AddDirectoryProperties(XElement multistatus, Parameters parameters, string url, IDirectory directory)
        {
            List<XName> names = new List<XName>(parameters.Ignoreds);

            XElement pro = new XElement(XmlConstants.Prop);
            if (parameters.Names == true)
            {
                pro.Add(new XElement(XmlConstants.Created));
                pro.Add(new XElement(XmlConstants.Name));
                pro.Add(new XElement(XmlConstants.ResourceType));
                pro.Add(new XElement(XmlConstants.Lock));
                pro.Add(new XElement(XmlConstants.Attributes));
            }
            else
            {
                if (parameters.Created == true)
                {
                    pro.Add(new XElement(XmlConstants.Created, GetCreationString(directory)));
                }
                if (parameters.Name == true)
                {
                    pro.Add(new XElement(XmlConstants.Name, directory.Name));
                }
                if (parameters.ResourceType == true)
                {
                    // A directory's resourcetype holds the collection element, while files get an
                    // empty resourcetype.
                    pro.Add(new XElement(XmlConstants.ResourceType, XmlConstants.Collection));
                }
                if (parameters.Lock == true)
                {
                    pro.Add(XmlConstants.SupportedLock);
                }
                if (parameters.Attributes == true)
                {
                    pro.Add(new XElement(XmlConstants.Attributes, GetAttribute(directory).ToString("X8")));
                }
            }

            var status = new XElement(XmlConstants.Status, "HTTP/1.1 200 OK");
            // url never ends in a slash, because the target path was trimmed and child paths are
            // built without one, so a single slash is added here: /docs gives the href /docs/
            // before escaping.
            var response = new XElement(
                XmlConstants.Response,
                new XElement(XmlConstants.HRef, Escape(url + "/")),
                new XElement(XmlConstants.PropStat, pro, status));

            if (names.Count > 0)
            {
                pro = new XElement(XmlConstants.Prop);
                for (int i = 0; i < names.Count; i++)
                {
                    pro.Add(new XElement(names[i]));
                }

                status = new XElement(XmlConstants.Status, "HTTP/1.1 404 Not Found");
                response.Add(new XElement(XmlConstants.PropStat, pro, status));
            }

            multistatus.Add(response);
        }
    }
}
