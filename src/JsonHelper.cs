/*
 * Converts objects to and from JSON text with DataContractJsonSerializer, using a UTF-8 memory
 * stream in both directions.
 */
using System.Text;
using System.IO;
using System.Runtime.Serialization.Json;

    public class JsonHelper {
        public static string Serialize(object graph) {
            using (MemoryStream stream = new MemoryStream()) {
                // The serializer is built from the runtime type, so a derived object is written
                // with its own members. A null graph throws here.
                var serializer = new DataContractJsonSerializer(graph.GetType());
                serializer.WriteObject(stream, graph);
                return Encoding.UTF8.GetString(stream.ToArray());
            }
        }

        public static T Deserialize<T>(string message) {
            using (MemoryStream stream = new MemoryStream(Encoding.UTF8.GetBytes(message))) {
                var deserializer = new DataContractJsonSerializer(typeof(T));
                return (T)deserializer.ReadObject(stream);
            }
        }
    } // class JsonHelper
