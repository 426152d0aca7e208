/*
 * Provides a seekable, readable and writable Stream over a single pooled ByteBuffer. The stream
 * holds one reference to the buffer and releases it on Dispose. `_buflen` tracks the capacity
 * requested so far, while the buffer's Length is the stream's logical length. Writing past the
 * capacity doubles it, copies the data into a new pooled buffer and releases the old one.
 */
using System;
using System.IO;
// bytebufferstream acts like a memorystream, but uses idempotent bytebuffer and bytebuffer pooling underneath roughly
namespace Base {
  public class ByteBufferStream : Stream {
    /// <summary>
    /// The clone shares the same buffer through its own reference but starts at position 0. Writes
    /// through one are visible to the other until either grows and moves to a new buffer.
    /// </summary>
    public ByteBufferStream Clone() {
      return new ByteBufferStream(this);
    }

    private ByteBufferStream(ByteBufferStream toclone) {
      _buf    = toclone._buf.Retain();
      _buflen = toclone._buflen;
      _pos    = 0;
    }

    /// <summary>
    /// Retains the given buffer, so the caller's reference stays its own to release.
    /// </summary>
    public ByteBufferStream(ByteBuffer buf) {
      _buf    = buf.Retain();
      _buflen = buf.Length;
      _pos    = 0;
    }
    /// <summary>
    /// The buffer is allocated with room for cap bytes, but Length is set to 0 so the stream starts
    /// empty.
    /// </summary>
    public ByteBufferStream(int cap) {
      _buf    = ByteBuffer.Get(cap);
      _buflen = cap;
      _pos    = 0;
      _buf.Length = 0;
    }
    public ByteBufferStream() {
      _buf    = ByteBuffer.Get(1024);
      _buflen = 1024;
      _pos    = 0;
      _buf.Length = 0;
    }

    /// <summary>
    /// Grows capacity by doubling until it reaches len, for example 1024 with len 3000 goes to 2048
    /// and then 4096. Lengths of 1 GiB or more throw. On growth, only the logical bytes are copied
    /// before the old buffer is released.
    /// </summary>
    private void _EnsureLength(int len) {
      if (len >= 1 * 1024 * 1024 * 1024) {
        throw new InvalidOperationException();
      }
      var expanding = false;
      while (_buflen < len) {
        _buflen   = _buflen == 0 ? 1 : _buflen * 2;
        expanding = true;
      }
      if (!expanding) {
        return;
      }
      var newbuf = ByteBuffer.Get(_buflen);
      System.Buffer.BlockCopy(_buf.Data, 0, newbuf.Data, 0, _buf.Length);
      _buf.Release();
      newbuf.Length = _buf.Length;
      _buf          = newbuf;
    }

    // must be implemented
#region Stream Boilerplate
    public override bool CanRead {
      get {
        return true;
      }
    }

    public override bool CanSeek {
      get {
        return true;
      }
    }

    public override bool CanWrite {
      get {
        return true;
      }
    }

    public override void Flush() { }

    public override long Length {
      get {
        return _buf.Length;
      }
    }

    public override long Position {
      get {
        return _pos;
      }
      set {
        _pos = (int)value;
      }
    }

    /// <summary>
    /// Reads are clamped to the bytes left before Length, so at the end of the stream it returns 0.
    /// </summary>
    public override int Read(byte[] buffer, int offset, int count) {
      // clamp
      if (_pos + count > Length) {
        count = (int)(Length - _pos);
      }
      System.Buffer.BlockCopy(_buf.Data, _pos, buffer, offset, count);
      _pos += count;
      return count;
    }

    public override long Seek(long offset, SeekOrigin origin) {
      long newpos = 0;
      switch (origin) {
        case SeekOrigin.Begin:
          newpos = offset;
          break;
        case SeekOrigin.End:
          newpos = Length + offset;
          break;
        case SeekOrigin.Current:
          newpos = _pos + offset;
          break;
        default:
          throw new ArgumentException();
      }
      // Positions from 0 up to and including Length are accepted; anything else throws.
      if ((newpos < 0) || (newpos > Length)) {
        throw new ArgumentException();
      }
      _pos = (int)newpos;
      return newpos;
    }

    /// <summary>
    /// Grows capacity if needed, then sets the logical length, which can also shrink the stream.
    /// </summary>
    public override void SetLength(long value) {
      _EnsureLength((int)value);
      _buf.Length = (int)value;
    }

    /// <summary>
    /// Capacity is ensured before the copy; Length moves forward only when the write goes past the
    /// current end.
    /// </summary>
    public override void Write(byte[] buffer, int offset, int count) {
      _EnsureLength(_pos + count);
      System.Buffer.BlockCopy(buffer, offset, _buf.Data, _pos, count);
      _pos += count;
      _buf.Length = Math.Max(_buf.Length, _pos);
    }
#endregion

    ByteBuffer _buf;
    int _buflen;
    int _pos;

    /// <summary>
    /// Returned without a Retain, so anyone keeping it after the stream is disposed must Retain it
    /// first, as FromStream does.
    /// </summary>
    public ByteBuffer Buffer {
      get {
        return _buf;
      }
    }

    // dispose of our resources
    protected override void Dispose(bool disposing) {
      // Clearing the field makes a second Dispose a no-op instead of a second Release.
      if (_buf != null) {
        _buf.Release();
        _buf = null;
      }
    }
  }
}
