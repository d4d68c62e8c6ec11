/*
 * A directory node, which adds a creation time to the shared node properties.
 */
using System;

namespace Dranovel.DavServer
{
    public interface IDirectory : INode
    {
        DateTime Creation { get; }
    }
}
