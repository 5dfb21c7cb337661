/*
 * Converts values to JSON text and back with DataContractJsonSerializer through an in-memory
 * stream, so a string from Serialize reads back with Deserialize of the same T.
 */
using System.IO;
using System.Runtime.Serialization.Json;
using System.Text;

namespace Microsoft.Research.Nlp
{
    /// <summary>
    /// Turns the analyses that analyzers exchange into JSON strings and back.
    /// </summary>
    public static class StringSerialization
    {
        public static string Serialize<T>(T value)
        {
            using (var stream = new MemoryStream())
            {
                new DataContractJsonSerializer(typeof(T)).WriteObject(stream, value);
                // WriteObject writes UTF-8 bytes, so they are decoded as UTF-8.
                return Encoding.UTF8.GetString(stream.ToArray());
            }
        }

        public static T Deserialize<T>(string json)
        {
            using (var stream = new MemoryStream(Encoding.UTF8.GetBytes(json)))
            {
                return (T)new DataContractJsonSerializer(typeof(T)).ReadObject(stream);
            }
        }
    }
}
