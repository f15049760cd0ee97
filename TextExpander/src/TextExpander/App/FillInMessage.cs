using System.Text.Json.Serialization;

namespace TextExpander.App;

/// <summary>Result of the fill-in form: message type, form height and the entered values.</summary>
internal sealed record FillInMessage(string Type, double Height, Dictionary<string, string> Values);

/// <summary>
/// Source-generated serializer for the fill-in message. Properties map to
/// "type"/"height"/"values".
/// </summary>
[JsonSourceGenerationOptions(PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase)]
[JsonSerializable(typeof(FillInMessage))]
internal sealed partial class FillInMessageJson : JsonSerializerContext;
