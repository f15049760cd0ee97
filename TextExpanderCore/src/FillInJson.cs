using System.Text.Json.Serialization;
using TextExpander.Core;

namespace TextExpander.Core;

/// <summary>
/// Source-generated, reflection-free JSON metadata for the fill-in field
/// array, serialized with camel-case property names.
/// </summary>
[JsonSerializable(typeof(FillInField[]))]
[JsonSourceGenerationOptions(PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase)]
internal sealed partial class FillInJson : JsonSerializerContext;
