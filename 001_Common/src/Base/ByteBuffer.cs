/*
 * Hands out byte arrays wrapped in reference-counted ByteBuffer objects, reusing large arrays
 * through a process-wide pool. Arrays of at least 7800 bytes are rounded up to a power of two no
 * smaller than 1024, and are taken from or returned to `_buffers`, which holds weak references so
 * the garbage collector can still reclaim idle arrays. `Retain`, `Release` and the finalizer all
 * serialize on the `_buffers` lock and share `_active`, the set of pooled arrays currently handed
 * out. The stream helpers build buffers with `Get` or a `ByteBufferStream` and hand the caller one
 * reference to release.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;

namespace Base { 
  public class ByteBuffer {
    /// <summary>
    /// Comes from the small-size path, so it wraps an unpooled zero-length array with a refcount of
    /// -1, and Retain and Release do nothing to it.
    /// </summary>
    public static readonly ByteBuffer Empty = ByteBuffer.Get(0, false);

    /// <summary>
    /// Pooled arrays currently lent out, compared by reference; an array goes back to the pool only
    /// if it can be removed from here, so unpooled or already-returned arrays are never pooled
    /// twice.
    /// </summary>
    private static HashSet<byte[]>                                             _active  = new HashSet<byte[]>();
    /// <summary>
    /// Free pooled arrays keyed by array size, each list ordered most recently released first;
    /// entries whose array has been collected are pruned lazily.
    /// </summary>
    private static SortedDictionary<int, LinkedList<WeakReference>> _buffers = new SortedDictionary<int, LinkedList<WeakReference>>();

    // fun with memory debugging
    public static bool EnableScribble = false;

    /// <summary>
    /// Only used to fill released arrays with random bytes when EnableScribble is set.
    /// </summary>
    private static Random __r = new Random();

    /// <summary>
    /// Wraps the caller's array with Length equal to its full length and refcount -1, which marks
    /// the buffer as unpooled: Retain and Release return at once and the finalizer never pools the
    /// array.
    /// </summary>
    public static ByteBuffer Get(byte[] bs) {
      return new ByteBuffer() {
        Data = bs,
        Length = bs.Length,
        _refcnt = -1,
      };
    }
    /// <summary>
    /// Only lets lengths that fit in an int through to the int overload; anything above
    /// Int32.MaxValue throws.
    /// </summary>
    public static ByteBuffer Get(long len) {
      if (len > Int32.MaxValue) {
        throw new InvalidOperationException();
      }
      return Get((int)len);
    }
    /// <summary>
    /// Returns a buffer whose Length is `len` but whose Data may be longer, so readers must use
    /// Length and not Data.Length. For example, len 10000 doubles 1024 to 16384, and a 16384-byte
    /// array is reused or created. Pooled buffers start with a refcount of 1 and go back to the
    /// pool when it drops to zero.
    /// </summary>
    public static ByteBuffer Get(int len, bool is_large_alloc = false) {
      if (len < 7800) {
        return Get(new byte[len]);
      }

      // Very large requests are logged unless the caller flags them as expected with
      // is_large_alloc.
      if (len > (8 * 1024 * 1024) && !is_large_alloc) {
        Log.WriteDebug("[ByteBuffer] large alloc of {0}k", len / 1024);
      }

      int size = 1024;

      while (size < len) {
        size *= 2;
      }

      // Pool lookup, statistics and the `_active` set are all guarded by this one lock.
      lock (_buffers) {
        _alloc_bytes += len;

        LinkedList<WeakReference> list;
        if (_buffers.TryGetValue(size, out list)) {
          var entry = list.First;
          // Walks the list from the most recently released array; the first array still alive is
          // reused, and dead entries are removed along the way.
          while (entry != null) {
            var bytes = entry.Value.Target as byte[];
            if (bytes != null) {
              list.Remove(entry);
              _pool_bytes   -= size;
              _alloc_pool_bytes += len;
              _active_bytes += size;
              _active.Add(bytes);

              _Locked_IncrementOpCount();

              return new ByteBuffer() {
                Length = len,
                Data   = bytes,
              };
            }
            // The weak reference was collected, so its size no longer counts as pooled and the
            // entry is dropped.
            _pool_bytes -= size;
            var tmp = entry.Next;
            list.Remove(entry);
            entry = tmp;
          }
        }
        // There was no live pooled array of this size, so a fresh one is allocated; it joins the
        // pool only when released.
        var newbytes = new byte[size];
        _active_bytes += size;
        _active.Add(newbytes);

        _Locked_IncrementOpCount();

        return new ByteBuffer() {
          Data   = newbytes,
          Length = len,
        };
      }
    }

    public    Byte[] Data { get; set; }
    public    int    Length { get; set; }

    /// <summary>
    /// Buffers built with the object initializer in Get(int) keep this 1; -1 means unpooled or
    /// already released.
    /// </summary>
    private int _refcnt = 1; // note: starts at 1!

    private ByteBuffer() {
    }

    /// <summary>
    /// Adds a reference and returns the same instance. It throws if the count has already reached
    /// zero, since the array may by then belong to someone else.
    /// </summary>
    public ByteBuffer Retain() {
      lock (_buffers) {
        if (_refcnt == -1) {
          return this;
        }
        if (_refcnt == 0) {
          throw new InvalidOperationException("Can't incref bytebuffer with refcount of 0");
        }
        _refcnt += 1;
      }
      return this;
    }
    /// <summary>
    /// Drops one reference; when the count reaches zero, the array is returned to the pool.
    /// </summary>
    public void Release() {
      lock (_buffers) {
        if (_refcnt == -1) {
          return;
        }
        if (--this._refcnt == 0) {
          _Locked_ReleaseInternal();
        }
      }
    }
    /// <summary>
    /// Caller must hold the `_buffers` lock. Setting the count to -1 first makes later Release
    /// calls and the finalizer return early, so the array is pooled at most once.
    /// </summary>
    private void _Locked_ReleaseInternal() {
      if (_refcnt == -1) {
        return;
      }
      _refcnt = -1;
      var buf = Data;
      if (_active.Remove(buf)) {
        // fun with memory debugging
        if (EnableScribble) {
          for (var i = 0; i < buf.Length; i++) {
            buf[i] = (byte)__r.Next(256);
          }
        }
        LinkedList<WeakReference> list;
        // The pool is keyed by the real array length, which is the rounded size, not the logical
        // Length.
        if (!_buffers.TryGetValue(buf.Length, out list)) {
          _buffers[buf.Length] = list = new LinkedList<WeakReference>();
        }
        // Adding at the front makes the most recently released array the first one Get reuses.
        list.AddFirst(new WeakReference(buf));
        _active_bytes -= buf.Length;
        _pool_bytes   += buf.Length;

        _Locked_IncrementOpCount();
      }
    }

    /// <summary>
    /// A pooled buffer that is collected without being released still has its array put back in the
    /// pool here.
    /// </summary>
    ~ByteBuffer() {
      lock (_buffers) {
        _Locked_ReleaseInternal();
      }
    }
    /// <summary>
    /// Copies only the first Length bytes, so the result never includes the unused tail of a
    /// rounded-up pooled array.
    /// </summary>
    public byte[] ToArray() {
      var tmp = new byte[Length];
      System.Buffer.BlockCopy(Data, 0, tmp, 0, Length);
      return tmp;
    }

    public Stream ToStream() {
      return new ByteBufferStream(this);
    }
    /// <summary>
    /// For a seekable stream, it allocates stream.Length bytes and reads in chunks of at most 64
    /// KiB until the stream ends. A 100000-byte file gets a 131072-byte array and reads 65536 then
    /// 34464 bytes, and Length is set to the count actually read. Other streams are copied through
    /// a 32 KiB scratch buffer into a growing ByteBufferStream. The caller owns one reference
    /// either way.
    /// </summary>
    public static ByteBuffer FromStream(Stream stream) {
      int cursor;
      int readnow;

      if (stream.CanSeek) {
        var left = stream.Length;
        cursor = 0;
        var buf = ByteBuffer.Get(left);
        while (left > 0) {
          readnow = (int)Math.Min(65536, left);
          var got = stream.Read(buf.Data, cursor, readnow);
          if (got <= 0) {
            break;
          }
          left -= got;
          cursor += got;
        }
        buf.Length = cursor;
        return buf;
      }

      var tmpbuf = ByteBuffer.Get(32 * 1024);
      try {
        using (var bbs = new ByteBufferStream()) {
          for (;;) {
            var got = stream.Read(tmpbuf.Data, 0, tmpbuf.Length);
            if (got <= 0) {
              break;
            }
            bbs.Write(tmpbuf.Data, 0, got);
          }
          // Retain is needed because disposing the stream at the end of the using block releases
          // the stream's reference; the caller is left holding the only one.
          return bbs.Buffer.Retain();
        }
      } finally {
        // The scratch buffer is pooled, since 32 KiB is above the small-size cutoff, so it must be
        // released even when a read throws.
        tmpbuf.Release();
      }
    }
    /// <summary>
    /// Same two paths as FromStream, with reads awaited and cancellable through canceltoken.
    /// </summary>
    public static async Task<ByteBuffer> FromStreamAsync(Stream stream, CancellationToken canceltoken) {
      int cursor;
      int readnow;

      if (stream.CanSeek) {
        var left = stream.Length;
        cursor = 0;
        var buf = ByteBuffer.Get(left);
        while (left > 0) {
          readnow = (int)Math.Min(65536, left);
          var got = await stream.ReadAsync(buf.Data, cursor, readnow, canceltoken);
          if (got <= 0) {
            break;
          }
          left -= got;
          cursor += got;
        }
        buf.Length = cursor;
        return buf;
      }
      var tmpbuf = ByteBuffer.Get(32 * 1024);
      try {
        using (var bbs = new ByteBufferStream()) {
          for (;;) {
            var got = await stream.ReadAsync(tmpbuf.Data, 0, tmpbuf.Length, canceltoken);
            if (got <= 0) {
              break;
            }
            bbs.Write(tmpbuf.Data, 0, got);
          }
          return bbs.Buffer.Retain();
        }
      } finally {
        tmpbuf.Release();
      }
    }
    /// <summary>
    /// File.Create truncates any existing file; only the first Length bytes are written, in chunks
    /// of at most 64 KiB.
    /// </summary>
    public void WriteToFile(string path) {
      using (var fs = File.Create(path)) {
        var left = Length;
        var cursor = 0;
        while (left > 0) {
          var readnow = Math.Min(65536, left);
          fs.Write(this.Data, cursor, readnow);
          left -= readnow;
          cursor += readnow;
        }
      }
    }
    public static ByteBuffer FromFile(String path) {
      // The share flags let other handles keep writing to or deleting the file while it is read; a
      // FileStream can seek, so FromStream takes its preallocating path.
      using (var fstm = File.Open(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete)) {
        return ByteBuffer.FromStream(fstm);
      }
    }

    /// <summary>
    /// Decodes only the logical Length bytes, not the whole backing array.
    /// </summary>
    public string ToString(Encoding enc) {
      return enc.GetString(Data, 0, Length);
    }

    /// <summary>
    /// Statistics guarded by the `_buffers` lock: `_active_bytes` and `_pool_bytes` count array
    /// sizes lent out and sitting free, `_alloc_bytes` sums requested lengths, and
    /// `_alloc_pool_bytes` sums the requested lengths served from the pool.
    /// </summary>
    private static long _active_bytes;
    private static long _alloc_bytes;
    private static long _alloc_pool_bytes;
    private static long _pool_bytes;
    private static long _op_count;

    /// <summary>
    /// Caller must hold the `_buffers` lock. On every 100th pool operation it prunes collected weak
    /// references from each size list, adjusts `_pool_bytes`, and logs totals per size when tracing
    /// is on.
    /// </summary>
    private static void _Locked_IncrementOpCount() {
      if ((++_op_count % 100) == 0) {
        if (_trace) {
          Log.WriteDebug("[bytebuffer] {0} ops, {1}mb active, {2}mb inactive, {3}mb allocated since startup, {4}mb from pool",
            _op_count, _active_bytes/(1024*1024), _pool_bytes/(1024*1024), _alloc_bytes/(1024*1024), _alloc_pool_bytes / (1024 * 1024));
        }
        foreach (var kvp in _buffers) {
          var count = 0;
          for (var node = kvp.Value.First; node != null; ) {
            var next = node.Next;
            if (node.Value.Target is byte[]) {
              count++;
            } else {
              _pool_bytes -= kvp.Key;
              kvp.Value.Remove(node);
            }
            node = next;
          }
          if (_trace && count > 0) {
            Log.WriteDebug("[bytebuffer]     {0} x {1}k buffers", count, kvp.Key / 1024);
          }
        }
      }
    }

    private static bool _trace = false;
    /// <summary>
    /// Write-only switch for the periodic pool statistics written by _Locked_IncrementOpCount.
    /// </summary>
    public static bool EnableDiagnosticTrace {
      set {
        _trace = value;
      }
    }
  }
}
