/*
 * Exposes a folder on disk through IBridge, so the server can serve it. Every public method turns
 * a share path into a disk path by splitting it with Split and joining the parts under Root in
 * GetFullPath. GetNode and GetNodes wrap what they find in FolderDirectory or FolderFile, which
 * read names, attributes and times from the FileSystemInfo they hold. Changing methods run inside
 * Try, so the file system's IOException and UnauthorizedAccessException refusals come back as
 * false. Delete and GetNodes are not wrapped, and Root is the only state the methods share.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Dranovel.DavServer.Examples
{
	/// <summary>
	/// Serves a folder on disk. Share paths such as "/a/b" are split on '/' and the empty parts
	/// dropped, so "/b/" and "/b//x" map like "/b" and "/b/x".
	/// </summary>
	public class FolderBridge : IBridge
	{
		public FolderBridge(string root)
		{
			// Root is made absolute once, so every disk path built later starts from the same base
			// even if the working directory changes.
			this.Root = Path.GetFullPath(root);
		}

		private string Root { get; }

		public string Connect()
		{
			// The share root "/" splits into no parts, so GetFullPath maps it to Root itself.
			return "/";
		}

		public void Disconnect()
		{
		}

		/// <summary>
		/// A folder gives an IDirectory whose Path ends in "/", a file an IFile, anything else null.
		/// </summary>
		public INode GetNode(string path)
		{
			// The node's Path is rebuilt from these parts rather than taken from the request, so
			// "/d//a.txt" yields parts ["d", "a.txt"] and Path "/d/a.txt".
			var parts = FolderBridge.Split(path);
			var full = this.GetFullPath(path);
			// The folder test comes first, so a directory is never wrapped as a FolderFile.
			if (Directory.Exists(full))
			{
				return new FolderDirectory(new DirectoryInfo(full), parts);
			}
			if (File.Exists(full))
			{
				return new FolderFile(new FileInfo(full), parts);
			}
			return null;
		}

		public IEnumerable<INode> GetNodes(string path)
		{
			// Each entry is looked up again through GetNode by its share path, so children get
			// canonical paths. Appending "/" to a path that already ends in "/" is harmless
			// because Split drops the empty part. An entry removed between enumeration and lookup
			// yields null, and a missing folder makes the enumeration throw.
			return Directory.EnumerateFileSystemEntries(this.GetFullPath(path)).Select(entry => this.GetNode(path + "/" + Path.GetFileName(entry)));
		}

		public bool CreateFile(string path, Stream stream, string type)
		{
			return this.Try(() =>
			{
				// File.Create truncates an existing file, so a replace keeps none of the old
				// bytes. A missing parent folder raises DirectoryNotFoundException, an
				// IOException, which Try turns into false.
				using (var file = File.Create(this.GetFullPath(path)))
				{
					stream.CopyTo(file);
				}
			});
		}

		public bool CreateDirectory(string path)
		{
			// Directory.CreateDirectory also creates missing parent folders and does not fail when
			// the folder already exists.
			return this.Try(() => Directory.CreateDirectory(this.GetFullPath(path)));
		}

		public void Delete(string path)
		{
			var full = this.GetFullPath(path);
			if (Directory.Exists(full))
			{
				// Folders are removed with all their contents. Exceptions here reach the caller,
				// because Delete is not wrapped in Try.
				Directory.Delete(full, true);
				return;
			}
			File.Delete(full);
		}

		/// <summary>
		/// Gives the file or folder the name beside itself; refused when that name is taken.
		/// </summary>
		public bool Rename(string path, string name)
		{
			var full = this.GetFullPath(path);
			// The new name is placed in the same parent folder as the source, so a rename never
			// changes the folder.
			var renamed = Path.Combine(Path.GetDirectoryName(full), name);
			// The && chain short-circuits, so the move is attempted only when neither a file nor a
			// folder has the new name. Directory.Move moves files as well as folders.
			return !File.Exists(renamed) && !Directory.Exists(renamed) && this.Try(() => Directory.Move(full, renamed));
		}

		public bool Move(string source, string destination)
		{
			var full = this.GetFullPath(source);
			var moved = this.GetFullPath(destination);
			return this.Try(() =>
			{
				if (Directory.Exists(full))
				{
					// Directory.Move has no overwrite option, so an existing destination folder
					// makes the move fail and return false. The file branch below replaces an
					// existing file.
					Directory.Move(full, moved);
					return;
				}
				File.Move(full, moved, true);
			});
		}

		public bool Copy(string source, string destination)
		{
			// Only File.Copy is used here, and it replaces an existing destination file.
			return this.Try(() => File.Copy(this.GetFullPath(source), this.GetFullPath(destination), true));
		}

		public bool SetReadOnlyAttribute(string path, bool value)
		{
			return this.SetAttribute(path, FileAttributes.ReadOnly, value);
		}

		public bool SetHiddenAttribute(string path, bool value)
		{
			return this.SetAttribute(path, FileAttributes.Hidden, value);
		}

		public bool SetArchivingAttribute(string path, bool value)
		{
			return this.SetAttribute(path, FileAttributes.Archive, value);
		}

		private static List<string> Split(string path)
		{
			return new List<string>(path.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries));
		}

		private string GetFullPath(string path)
		{
			// For example, on Windows "/d/a.txt" becomes Root\d\a.txt, and "/" becomes Root.
			return Path.Combine(this.Root, string.Join(Path.DirectorySeparatorChar.ToString(), FolderBridge.Split(path)));
		}

		private bool SetAttribute(string path, FileAttributes flag, bool value)
		{
			var full = this.GetFullPath(path);
			return this.Try(() =>
			{
				// The current attributes are read first so that only the one flag changes. Setting
				// Hidden on a read-only file therefore leaves ReadOnly set.
				var attributes = File.GetAttributes(full);
				File.SetAttributes(full, value ? (attributes | flag) : (attributes & ~flag));
			});
		}

		/// <summary>
		/// The file system's refusals become false, as IBridge's bool results report success.
		/// </summary>
		private bool Try(Action action)
		{
			try
			{
				action();
				return true;
			}
			catch (Exception exception) when (exception is IOException || exception is UnauthorizedAccessException)
			{
				return false;
			}
		}

		private abstract class FolderNode : INode
		{
			protected FolderNode(FileSystemInfo info, List<string> parts)
			{
				this.Info = info;
				// A folder with parts ["d"] gets "/d/", and a file with parts ["d", "a.txt"] gets
				// "/d/a.txt". The root folder has no parts, so it gets "/" without a second slash.
				this.Path = "/" + string.Join("/", parts) + (((info is DirectoryInfo) && (parts.Count > 0)) ? "/" : string.Empty);
				// The root has an empty name, and any other node is named by its last path part.
				this.Name = (parts.Count > 0) ? parts[parts.Count - 1] : string.Empty;
			}

			public string Path { get; }

			public string Name { get; }

			public bool ReadOnly { get { return this.Info.Attributes.HasFlag(FileAttributes.ReadOnly); } }

			public bool Hidden { get { return this.Info.Attributes.HasFlag(FileAttributes.Hidden); } }

			public bool Archiving { get { return this.Info.Attributes.HasFlag(FileAttributes.Archive); } }

			public DateTime Creation { get { return this.Info.CreationTimeUtc; } }

			protected FileSystemInfo Info { get; }
		}

		private class FolderDirectory : FolderNode, IDirectory
		{
			public FolderDirectory(DirectoryInfo info, List<string> parts) : base(info, parts)
			{
			}
		}

		private class FolderFile : FolderNode, IFile
		{
			public FolderFile(FileInfo info, List<string> parts) : base(info, parts)
			{
			}

			/// <summary>
			/// The cast holds because a FolderFile is only ever built from a FileInfo.
			/// </summary>
			public long Length { get { return ((FileInfo)this.Info).Length; } }

			/// <summary>
			/// Every file reports this same type, whatever its extension.
			/// </summary>
			public string Type { get; } = "application/octet-stream";

			public DateTime Modification { get { return this.Info.LastWriteTimeUtc; } }

			public Stream GetStream()
			{
				// The stream is opened for reading on each call, and the caller must dispose it.
				return ((FileInfo)this.Info).OpenRead();
			}
		}
	}
}
