using System.IO;
using System.Runtime.Serialization.Formatters.Binary;

namespace Common.Utils
{
    /// <summary>
    /// Saves and loads a [Serializable] object graph (a trained model) as a file, with BinaryFormatter. The program
    /// must set EnableUnsafeBinaryFormatterSerialization.
    /// </summary>
    public static class Serialization
    {
        public static void Serialize<T>(string path, T obj)
        {
            using (FileStream fs = new FileStream(path, FileMode.Create, FileAccess.Write))
                new BinaryFormatter().Serialize(fs, obj);
        }

        public static T Deserialize<T>(string path)
        {
            using (FileStream fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
                return (T)new BinaryFormatter().Deserialize(fs);
        }
    }
}
