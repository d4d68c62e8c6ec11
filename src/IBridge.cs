/*
 * Declares the storage backend the HTTP method handlers call, using paths built from the home
 * directory plus the request path. The PUT handler treats a null from GetNode as a missing item
 * and a false from CreateFile as a refusal.
 */
using System.Collections.Generic;
using System.IO;

namespace Dranovel.DavServer
{
    public interface IBridge
    {
        string Connect();

        void Disconnect();

        INode GetNode(string path);

        IEnumerable<INode> GetNodes(string path);

        bool CreateFile(string path, Stream stream, string type);

        bool CreateDirectory(string path);

        void Delete(string path);

        bool Rename(string path, string name);

        bool Move(string source, string destination);

        bool Copy(string source, string destination);

        bool SetReadOnlyAttribute(string path, bool value);

        bool SetHiddenAttribute(string path, bool value);

        bool SetArchivingAttribute(string path, bool value);
    }
}
