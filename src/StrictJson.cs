using System.IO;
using System.Text.Json;

namespace BrineVel.GameOptimization;

internal static class StrictJson
{
    /// <summary>
    /// Throws InvalidDataException when one object names a property twice, at any depth:
    /// {"a":{"b":1,"b":2}} fails, {"a":{"b":1},"c":{"b":2}} passes.
    /// </summary>
    internal static void ValidateNoDuplicateProperties(byte[] json)
    {
        Utf8JsonReader reader = new(json);
        Stack<HashSet<string>> objects = new();
        while (reader.Read())
        {
            if (reader.TokenType == JsonTokenType.StartObject) objects.Push([]);
            else if (reader.TokenType == JsonTokenType.EndObject) objects.Pop();
            else if (reader.TokenType == JsonTokenType.PropertyName && !objects.Peek().Add(reader.GetString()!))
                throw new InvalidDataException($"JSON 属性重复：{reader.GetString()}");
        }
    }
}
