using System;
using System.Runtime.InteropServices;

namespace Till.Browser.Connector
{
    /// <summary>
    /// A block of unmanaged bytes. A buffer made with a size alone owns its block and frees it on
    /// Dispose, or when it is collected; one made with a pointer only wraps memory it does not own.
    /// </summary>
    public unsafe class ByteBuffer : IDisposable
    {
        private byte* _ownBytes;

        public ByteBuffer(int size)
            : this(size, (byte*)NativeMemory.AllocZeroed((nuint)size))
        {
            this._ownBytes = this.Bytes;
        }

        public ByteBuffer(int size, byte* bytes)
        {
            this.Size = size;
            this.Bytes = bytes;
        }

        ~ByteBuffer()
        {
            this.Dispose(false);
        }

        public byte* Bytes { get; set; }

        public int Size { get; private set; }

        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (this._ownBytes == null)
            {
                return;
            }
            NativeMemory.Free(this._ownBytes);
            if (this.Bytes == this._ownBytes)
            {
                this.Bytes = null;
            }
            this._ownBytes = null;
        }
    }
}
