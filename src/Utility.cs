/*
 * Converts objects to bytes with BinaryFormatter and back, with GZip as an optional second stage:
 * the sender runs Serialize then CompressBytes, and the receiver runs Decompress then
 * ReSerializable.
 */
using System.Data;
using System.IO;
using System.IO.Compression;
using System.Runtime.Serialization.Formatters.Binary;

namespace Core.Mes.Common
{
    /// <summary>
    /// 序列化与压缩：大结果集以压缩字节传输，客户端拆箱还原
    /// </summary>
    public static class Utility
    {
        public static byte[] SerializeDataSet(DataSet ds)
        {
            return Serialize(ds);
        }

        public static byte[] SerializeAndCompressObject(object obj)
        {
            return CompressBytes(Serialize(obj));
        }

        /// <summary>
        /// Takes uncompressed bytes, so compressed input must go through Decompress first.
        /// </summary>
        public static object ReSerializable(byte[] bytes)
        {
            using (MemoryStream ms = new MemoryStream(bytes))
            {
                return new BinaryFormatter().Deserialize(ms);
            }
        }

        public static byte[] CompressBytes(byte[] bytes)
        {
            using (MemoryStream ms = new MemoryStream())
            {
                // The GZipStream must be closed before ToArray, because closing writes the last
                // block and the GZip footer; reading any earlier would give a truncated stream.
                using (GZipStream zip = new GZipStream(ms, CompressionMode.Compress))
                {
                    zip.Write(bytes, 0, bytes.Length);
                }
                return ms.ToArray();
            }
        }

        public static byte[] Decompress(byte[] bytes)
        {
            using (GZipStream zip = new GZipStream(new MemoryStream(bytes), CompressionMode.Decompress))
            using (MemoryStream ms = new MemoryStream())
            {
                // CopyTo reads to the end of the stream, so the output size need not be known in
                // advance.
                zip.CopyTo(ms);
                return ms.ToArray();
            }
        }

        private static byte[] Serialize(object obj)
        {
            using (MemoryStream ms = new MemoryStream())
            {
                new BinaryFormatter().Serialize(ms, obj);
                return ms.ToArray();
            }
        }
    }
}
