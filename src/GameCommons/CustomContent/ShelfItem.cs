using System;
using System.Collections.Generic;

namespace GameCommons.CustomContent
{
    /// <summary>Which level of a <see cref="ContentShelf{T}"/> an item was found on.</summary>
    public enum ShelfOrigin
    {
        Own,
        Downloaded,
    }

    /// <summary>Reads one folder or archive on a shelf; null when there is nothing there to list.</summary>
    public delegate ShelfRead<T> ShelfReader<T>(string path, bool isFolder);

    /// <summary>What a reader made of one folder or archive: the thing, its name and hash, or why it can't be used.</summary>
    public sealed class ShelfRead<T>
    {
        public T Data;
        public string Name;
        public Hash32 Hash;
        public readonly List<string> Problems = new List<string>();
    }

    /// <summary>One folder or archive on a shelf, as its reader saw it.</summary>
    public sealed class ShelfItem<T>
    {
        private readonly ShelfRead<T> read;

        public ShelfItem(ShelfOrigin origin, string path, bool isFolder, ShelfRead<T> read, DateTime changed)
        {
            Origin = origin;
            Path = path;
            IsFolder = isFolder;
            this.read = read;
            Changed = changed;
        }

        public ShelfOrigin Origin { get; }
        public string Path { get; }
        public bool IsFolder { get; }
        /// <summary>When the archive, or the newest file in the folder, was last written.</summary>
        public DateTime Changed { get; }

        public T Data { get { return read.Data; } }
        public Hash32 Hash { get { return read.Hash; } }
        public IReadOnlyList<string> Problems { get { return read.Problems; } }

        /// <summary>The reader's name for it, else the file or folder name.</summary>
        public string Name
        {
            get { return !string.IsNullOrEmpty(read.Name) ? read.Name : (IsFolder ? System.IO.Path.GetFileName(Path) : System.IO.Path.GetFileNameWithoutExtension(Path)); }
        }

        /// <summary>Read without a problem, and known by a hash.</summary>
        public bool Usable { get { return read.Problems.Count == 0 && !read.Hash.IsZero; } }
    }
}
