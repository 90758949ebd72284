using System.Web.Script.Serialization;

namespace Hydraulics
{
    /// <summary>
    /// JSON text to and from plain objects: objects come back as Dictionary&lt;string, object&gt;,
    /// arrays as object[], and numbers, booleans and strings as themselves. The work is done by the
    /// framework's JavaScriptSerializer.
    /// </summary>
    public class JsonSerializer
    {
        private readonly JavaScriptSerializer serializer = new JavaScriptSerializer();

        public void SetMaxJsonLength(int length)
        {
            serializer.MaxJsonLength = length;
        }

        public void SetMaxRecursionDepth(int depth)
        {
            serializer.RecursionLimit = depth;
        }

        public string Serialize(object value)
        {
            return serializer.Serialize(value);
        }

        public object Deserialize(string json)
        {
            return serializer.DeserializeObject(json);
        }

        public T DeserializeAs<T>(string json)
        {
            return serializer.Deserialize<T>(json);
        }
    }
}
