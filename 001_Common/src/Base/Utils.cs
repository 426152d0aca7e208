/*
 * Maps files read-only into memory and shares one mapping per path. AcquireMappedFile returns the
 * live MappedFile with its count raised, or maps the file anew. Each holder calls Dispose once,
 * and the last one unmaps it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.MemoryMappedFiles;

namespace Base {
  public static class Utils {
    public static string UrlEncode(string s) {
      return Uri.EscapeDataString(s);
    }

    /// <summary>The path of a resource file shipped beside the program.</summary>
    public static string PathForResource(string name) {
      return Path.Combine(AppContext.BaseDirectory, name);
    }

    /// <summary>Read-only file mappings; a live mapping of a path is handed out again until its last user disposes it.</summary>
    public static class MappedFileCache {
      private static readonly Dictionary<string, MappedFile> _live = new Dictionary<string, MappedFile>();

      /// <summary>The file's mapping, or null when the file is missing.</summary>
      public static MappedFile AcquireMappedFile(string path) {
        lock (_live) {
          // A path already mapped gets the same instance back, so two acquires give Refs 2 and
          // need two Disposes.
          if (_live.TryGetValue(path, out var map)) {
            map.Refs++;
            return map;
          }
          // A missing file gives null, and nothing is cached for it.
          if (!File.Exists(path)) {
            return null;
          }
          map = new MappedFile(path);
          _live[path] = map;
          return map;
        }
      }

      public sealed unsafe class MappedFile : IDisposable {
        private readonly string _path;
        private readonly MemoryMappedFile _file;
        private readonly MemoryMappedViewAccessor _view;
        internal int Refs = 1;

        public long Size { get; }
        public byte* Bytes { get; }

        internal MappedFile(string path) {
          _path = path;
          _file = MemoryMappedFile.CreateFromFile(path, FileMode.Open, null, 0, MemoryMappedFileAccess.Read);
          _view = _file.CreateViewAccessor(0, 0, MemoryMappedFileAccess.Read);
          // Size comes from the file, because the view's capacity can be rounded up to a whole
          // page.
          Size = new FileInfo(path).Length;
          byte* bytes = null;
          _view.SafeMemoryMappedViewHandle.AcquirePointer(ref bytes);
          // The acquired pointer is at the view's page-aligned start, and PointerOffset moves it
          // to the file's first byte.
          Bytes = bytes + _view.PointerOffset;
        }

        public void Dispose() {
          lock (_live) {
            // Only the last holder gets past here. The entry is removed under the lock, so later
            // acquires map the file afresh while this view is released.
            if (--Refs != 0) {
              return;
            }
            _live.Remove(_path);
          }
          _view.SafeMemoryMappedViewHandle.ReleasePointer();
          _view.Dispose();
          _file.Dispose();
        }
      }
    }
  }
}
