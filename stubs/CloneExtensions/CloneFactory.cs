// Stand-in for the CloneExtensions package (not served here): GetClone() makes a deep copy
// through a JSON round trip of the object's public properties.
using Newtonsoft.Json;

namespace CloneExtensions
{
    public static class CloneFactory
    {
        public static T GetClone<T>(this T source)
        {
            return JsonConvert.DeserializeObject<T>(JsonConvert.SerializeObject(source));
        }
    }
}
