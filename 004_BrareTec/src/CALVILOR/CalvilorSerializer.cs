/*
 * Writes one object graph to a file with BinaryFormatter and reads it back as an untyped object
 * for the caller to cast. File.Create replaces an existing file, and each stream closes even when
 * formatting throws.
 */
using System.IO;
using System.Runtime.Serialization.Formatters.Binary;

namespace CALVILOR
{
    /// <summary>
    /// Keeps one object in a file.
    /// </summary>
    public class CalvilorSerializer
    {
        public static void Serialize(object obj, string path)
        {
            using (var stream = File.Create(path))
            {
                new BinaryFormatter().Serialize(stream, obj);
            }
        }

        public static object Deserialize(string path)
        {
            using (var stream = File.OpenRead(path))
            {
                return new BinaryFormatter().Deserialize(stream);
            }
        }
    }
}
