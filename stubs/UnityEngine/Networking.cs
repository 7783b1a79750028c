// Stand-in for Unity's UNet (UnityEngine.Networking): not the real library. A single local process is the server.
using System;
using System.Collections.Generic;

namespace UnityEngine.Networking
{
    public static class NetworkServer
    {
        /// True: the process hosts the game. A host or test may set it false to play a pure client.
        public static bool active { get; set; } = true;
    }

    /// Little-endian byte buffer, read back by NetworkReader.
    public partial class NetworkWriter
    {
        private readonly List<byte> buffer = new List<byte>();
        public byte[] ToArray() => buffer.ToArray();

        public void Write(byte value) => buffer.Add(value);
        public void Write(int value) => buffer.AddRange(Order(BitConverter.GetBytes(value)));
        public void Write(float value) => buffer.AddRange(Order(BitConverter.GetBytes(value)));
        public void Write(Vector3 value) { Write(value.x); Write(value.y); Write(value.z); }

        internal static byte[] Order(byte[] bytes)
        {
            if (!BitConverter.IsLittleEndian) Array.Reverse(bytes);
            return bytes;
        }
    }

    public partial class NetworkReader
    {
        private readonly byte[] buffer;
        private int position;
        public NetworkReader(byte[] buffer) => this.buffer = buffer ?? new byte[0];

        public byte ReadByte() => Take(1)[0];
        public int ReadInt32() => BitConverter.ToInt32(NetworkWriter.Order(Take(4)), 0);
        public float ReadSingle() => BitConverter.ToSingle(NetworkWriter.Order(Take(4)), 0);
        public Vector3 ReadVector3() => new Vector3(ReadSingle(), ReadSingle(), ReadSingle());

        private byte[] Take(int count)
        {
            if (position + count > buffer.Length) throw new IndexOutOfRangeException($"NetworkReader: reading {count} bytes at {position} of {buffer.Length}.");
            var bytes = new byte[count];
            Array.Copy(buffer, position, bytes, 0, count);
            position += count;
            return bytes;
        }
    }
}
