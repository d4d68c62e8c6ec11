/*
 * A file node that exposes its size, content type, timestamps and a stream of its content.
 */
using System;
using System.IO;

namespace Dranovel.DavServer
{
    public interface IFile : INode
    {
        long Length { get; }

        string Type { get; }

        DateTime Creation { get; }

        DateTime Modification { get; }

        Stream GetStream();
    }
}
