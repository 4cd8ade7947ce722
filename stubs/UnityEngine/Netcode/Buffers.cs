// Stand-in for Netcode for GameObjects' FastBufferWriter and FastBufferReader: they really serialize
// what is written (unmanaged values as their bytes, strings and arrays with a length before them).
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using Unity.Collections;

namespace Unity.Netcode
{
    public struct FastBufferWriter : IDisposable
    {
        readonly MemoryStream stream;
        readonly int maxSize;

        /// <summary>
        /// The allocator argument is ignored in this stub and the bytes go into a managed
        /// MemoryStream, unlike Netcode's FastBufferWriter, which allocates its buffer with that
        /// allocator.
        /// </summary>
        public FastBufferWriter(int size, Allocator allocator, int maxSize = -1)
        {
            stream = new MemoryStream(size);
            this.maxSize = maxSize < size ? size : maxSize;
        }

        public int Length => (int)stream.Length;
        public byte[] ToArray() => stream.ToArray();

        void Put(ReadOnlySpan<byte> bytes)
        {
            if (stream.Length + bytes.Length > maxSize)
                throw new OverflowException("Writing past the end of the buffer (" + maxSize + " bytes)");
            stream.Write(bytes.ToArray(), 0, bytes.Length);
        }

        public void WriteValueSafe<T>(in T value) where T : unmanaged
        {
            T copy = value;
            Put(MemoryMarshal.AsBytes(MemoryMarshal.CreateReadOnlySpan(ref copy, 1)));
        }

        public void WriteValueSafe<T>(T[] value) where T : unmanaged
        {
            WriteValueSafe(value.Length);
            Put(MemoryMarshal.AsBytes(new ReadOnlySpan<T>(value)));
        }

        public void WriteValueSafe(string s, bool oneByteChars = false)
        {
            WriteValueSafe(s.Length);
            if (oneByteChars) { var b = new byte[s.Length]; for (int i = 0; i < s.Length; i++) b[i] = (byte)s[i]; Put(b); }
            else Put(MemoryMarshal.AsBytes(s.AsSpan()));
        }

        /// <summary>
        /// The body is empty in this stub, while Netcode's FastBufferWriter frees the buffer it
        /// allocated when disposed.
        /// </summary>
        public void Dispose() { }
    }

    public struct FastBufferReader : IDisposable
    {
        readonly byte[] data;
        int position;

        public FastBufferReader(byte[] buffer, Allocator allocator)
        {
            data = buffer;
            position = 0;
        }

        public int Length => data.Length;
        public int Position => position;

        ReadOnlySpan<byte> Take(int count)
        {
            if (count < 0 || position + count > data.Length)
                throw new OverflowException("Reading past the end of the buffer");
            var span = new ReadOnlySpan<byte>(data, position, count);
            position += count;
            return span;
        }

        public void ReadValueSafe<T>(out T value) where T : unmanaged =>
            value = MemoryMarshal.Read<T>(Take(Unsafe<T>.Size));

        public void ReadValueSafe<T>(out T[] value) where T : unmanaged
        {
            ReadValueSafe(out int count);
            value = MemoryMarshal.Cast<byte, T>(Take(count * Unsafe<T>.Size)).ToArray();
        }

        public void ReadValueSafe(out string s, bool oneByteChars = false)
        {
            ReadValueSafe(out int count);
            if (oneByteChars) { var b = Take(count); var c = new char[count]; for (int i = 0; i < count; i++) c[i] = (char)b[i]; s = new string(c); }
            else s = new string(MemoryMarshal.Cast<byte, char>(Take(count * 2)));
        }

        public void Dispose() { }

        static class Unsafe<T> where T : unmanaged
        {
            internal static readonly int Size = MemoryMarshal.AsBytes(new ReadOnlySpan<T>(new T[1])).Length;
        }
    }

    public enum NetworkDelivery { Unreliable, UnreliableSequenced, Reliable, ReliableSequenced, ReliableFragmentedSequenced }
}

namespace Unity.Collections
{
    public enum Allocator { Invalid, None, Temp, TempJob, Persistent }
}
