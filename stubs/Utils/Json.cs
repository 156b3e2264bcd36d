// Stand-in for the maker's PELDEBEX.Utils.Json library, which can't be had: JSON files over System.Text.Json.
using System.IO;
using System.Text.Json;

namespace PELDEBEX.Utils.Json
{
    public static class JsonFileExtensions
    {
        public static void ToJsonFile(this object value, string path)
        {
            File.WriteAllText(path, JsonSerializer.Serialize(value));
        }

        public static T FromJsonFile<T>(this string path)
        {
            return JsonSerializer.Deserialize<T>(File.ReadAllText(path));
        }
    }
}
