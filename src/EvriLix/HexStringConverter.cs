using System;
using Newtonsoft.Json;

namespace Telmeria.EvriLix
{
    /// <summary>
    /// Reads and writes a byte array as a lowercase hex string.
    /// </summary>
    public class HexStringConverter : JsonConverter
    {
        public static string BytesToHexString(byte[] bytes)
        {
            return Convert.ToHexString(bytes).ToLowerInvariant();
        }

        public static byte[] HexStringToBytes(string hex)
        {
            return Convert.FromHexString(hex);
        }

        public override bool CanConvert(Type objectType)
        {
            return objectType == typeof(byte[]);
        }

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            return reader.Value == null ? null : HexStringToBytes((string) reader.Value);
        }

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            writer.WriteValue(BytesToHexString((byte[]) value));
        }
    }

    static class Crc32
    {
        public static uint Compute(byte[] data)
        {
            return System.IO.Hashing.Crc32.HashToUInt32(data);
        }
    }
}
