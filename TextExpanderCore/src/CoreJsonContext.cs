using System.Text.Json.Serialization;

namespace TextExpander.Core;

/// <summary>
/// Source-generated JSON metadata for the data file, serialized with camel-case property names.
/// </summary>
[JsonSerializable(typeof(ExpanderData))]
[JsonSourceGenerationOptions(PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase, WriteIndented = true)]
internal sealed partial class CoreJsonContext : JsonSerializerContext;
