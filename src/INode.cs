/*
 * Properties shared by files and directories: path, name and attribute flags.
 */
namespace Dranovel.DavServer
{
    public interface INode
    {
        string Path { get; }

        string Name { get; }

        bool ReadOnly { get; }

        bool Hidden { get; }

        bool Archiving { get; }
    }
}
