// Stand-in for the Xbox network: the connection to the session server.
using System.IO;

namespace Engine.Net
{
    /// <summary>
    /// Frames on the wire: a length, then that many bytes.
    /// </summary>
    internal static class CFraming
    {
        public static void WriteFrame(Stream stream, byte[] data)
        {
            BinaryWriter writer = new BinaryWriter(stream);
            writer.Write(data.Length);
            writer.Write(data);
            writer.Flush();
        }

        public static byte[] ReadFrame(Stream stream)
        {
            BinaryReader reader = new BinaryReader(stream);
            int length = reader.ReadInt32();
            return reader.ReadBytes(length);
        }
    }
}
