/*
 * Applies PROPPATCH requests, where only the name and attribute properties can be set. Parameters
 * copies the target into the nested File or Directory class and sorts the requested properties
 * into updates and errors. Handle either rejects the whole request when any error exists, or
 * applies the updates in order through Setters, each of which changes the node through the bridge
 * and then updates the copy. On the first failed update, PropertyBackup restores the name and
 * attributes captured before any change, and the response marks the other properties with 424.
 */
namespace Dranovel.DavServer.Methods
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.IO;
    using System.Linq;
    using System.Net;
    using System.Xml.Linq;

    internal class ProppatchMethod : HttpMethod
    {
        public ProppatchMethod()
        {
        }

        public override string Name { get; } = "PROPPATCH";

        /// <summary>
        /// Parsed request. A null Target means no file or directory was found, and Handle answers
        /// 404; any exception here, such as for malformed XML, becomes 409.
        /// </summary>
        private class Parameters
        {
            public Parameters(HttpListenerContext context, Server server)
            {
                this.Bridge = server.Bridge;
                this.Url = context.Request.Url;

                // Home plus the decoded request path, built the same way as in the other methods.
                var path = Combine(GetPathElements(server.Home), GetPathElements(Uri.UnescapeDataString(context.Request.Url.AbsolutePath)));
                var node = this.Bridge.GetNode(path);
                if (node == null)
                {
                    return;
                }

                var file = node as IFile;
                if (file == null)
                {
                    var directory = node as IDirectory;
                    if (directory == null)
                    {
                        return;
                    }

                    // The wrapper copies the node's fields, and each setter keeps it in step with
                    // the changes it makes through the bridge.
                    this.Target = new ProppatchMethod.Directory(directory);
                }
                else
                {
                    this.Target = new ProppatchMethod.File(file);
                }

                // The names of the properties this node type has, used below to tell known names
                // from unknown ones.
                var names = this.GetPropertyNames(this.Target);

                var reader = new StreamReader(context.Request.InputStream);
                var xml = reader.ReadToEnd();
                reader.Close();

                if (string.IsNullOrEmpty(xml))
                {
                    return;
                }

                var element = XDocument.Parse(xml).Element(XmlConstants.PropertyUpdate);
                if (element == null)
                {
                    return;
                }

                var section = element.Element(XmlConstants.Set);
                var updates = new Dictionary<XElement, object>();
                var errors = new Dictionary<XName, object>();
                if (section != null)
                {
                    section = section.Element(XmlConstants.Prop);
                    if (section != null)
                    {
                        // Each set property is sorted. A known Name or Attributes goes to updates,
                        // and only its first occurrence is kept; every other name, whether known
                        // but not settable or unknown, goes into errors once. For example, setting
                        // Name twice and Length once gives one update and one error.
                        foreach (var property in section.Elements())
                        {
                            var name = property.Name;
                            if (names.ContainsKey(name))
                            {
                                if (name == XmlConstants.Name || name == XmlConstants.Attributes)
                                {
                                    if (updates.Keys.Any(update => update.Name == name))
                                    {
                                        continue;
                                    }

                                    updates.Add(property, null);
                                    continue;
                                }
                            }

                            if (errors.ContainsKey(name) == false)
                            {
                                errors.Add(name, null);
                            }
                        }
                    }
                }

                this.Updateds = new List<XElement>(updates.Keys);
                updates.Clear();

                section = element.Element(XmlConstants.Remove);
                if (section != null)
                {
                    section = section.Element(XmlConstants.Prop);
                    if (section != null)
                    {
                        foreach (var property in section.Elements())
                        {
                            var name = property.Name;
                            // Removing a known property is refused by adding its name to errors,
                            // while unknown names under remove are ignored.
                            if (names.ContainsKey(name) == true && errors.ContainsKey(name) == false)
                            {
                                errors.Add(name, null);
                            }
                        }
                    }
                }

                this.Removeds = new List<XElement>(updates.Keys);
                this.Errors = new List<XName>(errors.Keys);
            }

            public IBridge Bridge { get; }

            public Node Target { get; }

            /// <summary>
            /// Rebuilt from the copy's Path, so after a successful rename the href shows the new
            /// name. Each path element is escaped, and directories get a trailing slash; elements a
            /// b and c.txt of a file give /a%20b/c.txt.
            /// </summary>
            public string TargetUrl
            {
                get
                {
                    if (this.Target == null)
                    {
                        return null;
                    }

                    var value = string.Empty;
                    if (this.Target is IDirectory)
                    {
                        value = "/";
                    }

                    var path = GetPathElements(this.Target.Path);
                    // The loop walks backwards and prepends each escaped element, so the result
                    // reads in path order.
                    for (var i = path.Count; i > 0;)
                    {
                        i--;
                        value = "/" + Uri.EscapeDataString(path[i]) + value;
                    }

                    return value;
                }
            }

            public IReadOnlyList<XElement> Updateds { get; }

            public IReadOnlyList<XElement> Removeds { get; }

            public IReadOnlyList<XName> Errors { get; }

            private Uri Url { get; }

            /// <summary>
            /// Files have nine known properties and directories five; any other node gets none, so
            /// all of its names count as unknown.
            /// </summary>
            private IReadOnlyDictionary<XName, object> GetPropertyNames(INode target)
            {
                var value = new Dictionary<XName, object>();
                if (target is IFile)
                {
                    value.Add(XmlConstants.Created, null);
                    value.Add(XmlConstants.Name, null);
                    value.Add(XmlConstants.Length, null);
                    value.Add(XmlConstants.ContentType, null);
                    value.Add(XmlConstants.ETag, null);
                    value.Add(XmlConstants.Modified, null);
                    value.Add(XmlConstants.ResourceType, null);
                    value.Add(XmlConstants.Lock, null);
                    value.Add(XmlConstants.Attributes, null);
                }
                else if (target is IDirectory)
                {
                    value.Add(XmlConstants.Created, null);
                    value.Add(XmlConstants.Name, null);
                    value.Add(XmlConstants.ResourceType, null);
                    value.Add(XmlConstants.Lock, null);
                    value.Add(XmlConstants.Attributes, null);
                }

                return value;
            }
        }

        /// <summary>
        /// Maps each settable property to its setter; only Name and Attributes appear, which
        /// matches the names Parameters lets into Updateds.
        /// </summary>
        private static IReadOnlyDictionary<XName, Func<Parameters, XElement, bool>> Setters { get; } = new Dictionary<XName, Func<Parameters, XElement, bool>>()
        {
            { XmlConstants.Name, SetName },
            { XmlConstants.Attributes, SetAttributes }
        };

        public override void Handle(HttpListenerContext context, Server server)
        {
            // A read-only server refuses with 403 before the body is read.
            if (server.ReadOnly == true)
            {
                Server.SetForbiddenStatus(context);
                return;
            }

            Parameters parameters = null;
            try
            {
                parameters = new ProppatchMethod.Parameters(context, server);
            }
            catch
            {
                Server.SetConflictStatus(context);
                return;
            }

            // Target is set only when the node exists as a file or a directory.
            if (parameters.Target == null)
            {
                Server.SetNotFoundStatus(context);
                return;
            }

            Server.SetMultiStatusStatus(context);

            var doc = XmlConstants.CreateXml(context);
            // All propstats go into one response element. The href is appended last, after the
            // updates have run, so it reflects a rename.
            var response = new XElement(XmlConstants.Response);
            doc.Root.Add(response);

            // Any error rejects the whole request without changing anything: the valid updates are
            // listed with 424, and the offending names with 403 plus a protected error element.
            if (parameters.Errors.Count > 0)
            {
                XElement status = null;

                var prop = new XElement(XmlConstants.Prop);
                foreach (var i in parameters.Updateds)
                {
                    prop.Add(new XElement(i.Name));
                }

                foreach (var i in parameters.Removeds)
                {
                    prop.Add(new XElement(i.Name));
                }

                if (prop.HasElements == true)
                {
                    status = new XElement(XmlConstants.Status, "HTTP/1.1 424 Failed Dependency");
                    response.Add(new XElement(XmlConstants.PropStat, prop, status));
                    prop = new XElement(XmlConstants.Prop);
                }

                foreach (var i in parameters.Errors)
                {
                    prop.Add(new XElement(i));
                }

                status = new XElement(XmlConstants.Status, "HTTP/1.1 403 Forbidden");
                response.Add(new XElement(XmlConstants.PropStat, prop, status));
                response.Add(new XElement(XmlConstants.Error, XmlConstants.Protected));
            }
            else
            {
                // The backup is taken before the first setter runs, so it holds the state to
                // return to.
                var backup = new PropertyBackup(parameters.Target, server.Bridge);
                var applieds = new List<XName>();
                XElement status = null;
                XElement error = null;
                int index;

                // Updates run in request order and stop at the first failure, leaving index on the
                // failed entry. For example, with Name then Attributes, a failing Attributes
                // leaves index at 1 and Name in applieds.
                for (index = 0; index < parameters.Updateds.Count; index++)
                {
                    var update = parameters.Updateds[index];
                    if (Setters.ContainsKey(update.Name))
                    {
                        var setter = Setters[update.Name];
                        if (setter(parameters, update))
                        {
                            applieds.Add(update.Name);
                            continue;
                        }

                        // A refused rename reports 409, and a refused attribute change reports
                        // 403.
                        if (update.Name == XmlConstants.Name)
                        {
                            status = new XElement(XmlConstants.Status, "HTTP/1.1 409 Conflict");
                        }
                        else
                        {
                            status = new XElement(XmlConstants.Status, "HTTP/1.1 403 Forbidden");
                        }
                    }
                    else
                    {
                        status = new XElement(XmlConstants.Status, "HTTP/1.1 403 Forbidden");
                        error = new XElement(XmlConstants.Error, XmlConstants.Protected);
                    }

                    // Revert undoes every change made so far, including any bits the failed setter
                    // applied before it returned false.
                    backup.Revert();
                    break;
                }

                var prop = new XElement(XmlConstants.Prop);
                // status stays null only when every update succeeded; all updates are then listed
                // under 200.
                if (status == null)
                {
                    foreach (var i in parameters.Updateds)
                    {
                        prop.Add(new XElement(i.Name));
                    }

                    status = new XElement(XmlConstants.Status, "HTTP/1.1 200 OK");
                    response.Add(new XElement(XmlConstants.PropStat, prop, status));
                }
                else
                {
                    // Only the failed property appears under the failure status.
                    prop.Add(new XElement(parameters.Updateds[index].Name));
                    response.Add(new XElement(XmlConstants.PropStat, prop, status));

                    if (error != null)
                    {
                        response.Add(error);
                    }

                    // Updates applied before the failure were reverted and those after it never
                    // ran, so both groups are reported as 424.
                    prop = new XElement(XmlConstants.Prop);
                    for (int i = 0; i < applieds.Count; i++)
                    {
                        prop.Add(new XElement(applieds[i]));
                    }

                    for (int i = index + 1; i < parameters.Updateds.Count; i++)
                    {
                        prop.Add(new XElement(parameters.Updateds[i].Name));
                    }

                    if (prop.HasElements == true)
                    {
                        status = new XElement(XmlConstants.Status, "HTTP/1.1 424 Failed Dependency");
                        response.Add(new XElement(XmlConstants.PropStat, prop, status));
                    }
                }
            }

            response.Add(new XElement(XmlConstants.HRef, parameters.TargetUrl));
            doc.Save(context.Response.OutputStream);
        }

        /// <summary>
        /// Renames the node through the bridge. The root path and values that are not a single path
        /// element are refused without calling the bridge, and on success the copy's Name setter
        /// also rewrites its Path.
        /// </summary>
        private static bool SetName(Parameters parameters, XElement element)
        {
            if (parameters.Target.Path == "/")
            {
                return false;
            }

            if (IsSingleName(element.Value) == false)
            {
                return false;
            }

            if (parameters.Bridge.Rename(parameters.Target.Path, element.Value) == true)
            {
                parameters.Target.Name = element.Value;
                return true;
            }

            return false;
        }

        /// <summary>
        /// Accepts a non-empty name other than . or .. that contains no slash, backslash or NUL;
        /// a.txt passes and a/b fails.
        /// </summary>
        private static bool IsSingleName(string name)
        {
            return string.IsNullOrEmpty(name) == false
                && name != "."
                && name != ".."
                && name.IndexOfAny(new[] { '/', '\\', '\0' }) < 0;
        }

        /// <summary>
        /// Parses the value as hex, which rejects a 0x prefix, and applies three bits in order:
        /// ReadOnly (0x1), Hidden (0x2) and Archive (0x20). For example, 21 sets read-only and
        /// archive and clears hidden, and other bits are ignored. A bridge failure returns false at
        /// once, leaving the earlier bits applied for Revert to undo.
        /// </summary>
        private static bool SetAttributes(Parameters parameters, XElement element)
        {
            var value = 0;
            if (int.TryParse(element.Value, NumberStyles.HexNumber, CultureInfo.CurrentCulture, out value) == false)
            {
                return false;
            }

            var yes = (value & (int)FileAttributes.ReadOnly) != 0;
            if (parameters.Bridge.SetReadOnlyAttribute(parameters.Target.Path, yes) == true)
            {
                parameters.Target.ReadOnly = yes;
            }
            else
            {
                return false;
            }

            yes = (value & (int)FileAttributes.Hidden) != 0;
            if (parameters.Bridge.SetHiddenAttribute(parameters.Target.Path, yes) == true)
            {
                parameters.Target.Hidden = yes;
            }
            else
            {
                return false;
            }

            yes = (value & (int)FileAttributes.Archive) != 0;
            if (parameters.Bridge.SetArchivingAttribute(parameters.Target.Path, yes) == true)
            {
                parameters.Target.Archiving = yes;
            }
            else
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Mutable copy of a node's path, name and attribute flags, so that the setters and
        /// PropertyBackup can track the changes made through the bridge.
        /// </summary>
        private abstract class Node : INode
        {
            private string name = string.Empty;

            /// <summary>
            /// The values are copied once here; later changes are recorded only through the setters
            /// on this copy.
            /// </summary>
            public Node(INode node)
            {
                this.Path = node.Path;
                this.name = node.Name;
                this.ReadOnly = node.ReadOnly;
                this.Hidden = node.Hidden;
                this.Archiving = node.Archiving;
            }

            public string Path { get; private set; } = string.Empty;

            public string Name
            {
                get
                {
                    return this.name;
                }

                // Setting Name also replaces the last element of Path: elements docs and a.txt
                // renamed to b.txt become docs and b.txt, which are joined through Combine, and
                // directories get a trailing slash. A path with no elements keeps its Path.
                set
                {
                    this.name = value;

                    var elements = GetPathElements(this.Path);
                    if (elements.Count < 1)
                    {
                        return;
                    }

                    elements[elements.Count - 1] = value;
                    this.Path = Combine(elements);
                    if (this is IDirectory)
                    {
                        this.Path += "/";
                    }
                }
            }

            public bool ReadOnly { get; set; }

            public bool Hidden { get; set; }

            public bool Archiving { get; set; }
        }

        private class Directory : Node, IDirectory
        {
            public Directory(IDirectory directory)
                : base(directory)
            {
                this.Creation = directory.Creation;
            }

            public DateTime Creation { get; }
        }

        private class File : Node, IFile
        {
            public File(IFile file)
                : base(file)
            {
                this.Length = file.Length;
                this.Type = file.Type;
                this.Creation = file.Creation;
                this.Modification = file.Modification;
            }

            public long Length { get; }

            public string Type { get; } = string.Empty;

            public DateTime Creation { get; }

            public DateTime Modification { get; }

            /// <summary>
            /// The copy carries only metadata and provides no content stream.
            /// </summary>
            public Stream GetStream()
            {
                return null;
            }
        }

        /// <summary>
        /// Snapshot of the name and attribute flags, taken before any update runs; Revert writes
        /// them back through the bridge.
        /// </summary>
        private class PropertyBackup
        {
            public PropertyBackup(Node target, IBridge bridge)
            {
                this.Bridge = bridge;
                this.Target = target;
                this.Path = target.Path;
                this.Name = target.Name;
                this.ReadOnly = target.ReadOnly;
                this.Hidden = target.Hidden;
                this.Archiving = target.Archiving;
            }

            public string Path { get; } = string.Empty;

            public string Name { get; } = string.Empty;

            public bool ReadOnly { get; }

            public bool Hidden { get; }

            public bool Archiving { get; } = true;

            private Node Target { get; }

            private IBridge Bridge { get; }

            /// <summary>
            /// The attributes are restored before the name. Each step updates the copy only when
            /// the bridge call succeeds, and a failing step does not stop the later ones.
            /// </summary>
            public void Revert()
            {
                // Target.Path is used instead of the saved Path because a successful rename has
                // already moved the node and updated the copy's Path.
                if (this.Bridge.SetReadOnlyAttribute(this.Target.Path, this.ReadOnly) == true)
                {
                    this.Target.ReadOnly = this.ReadOnly;
                }

                if (this.Bridge.SetHiddenAttribute(this.Target.Path, this.Hidden) == true)
                {
                    this.Target.Hidden = this.Hidden;
                }

                if (this.Bridge.SetArchivingAttribute(this.Target.Path, this.Archiving) == true)
                {
                    this.Target.Archiving = this.Archiving;
                }

                // Renaming back to the saved Name restores the original path; when no rename
                // happened, this requests a rename to the current name.
                if (this.Bridge.Rename(this.Target.Path, this.Name) == true)
                {
                    this.Target.Name = this.Name;
                }
            }
        }
    }
}
