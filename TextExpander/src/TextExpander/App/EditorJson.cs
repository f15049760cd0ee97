using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;

namespace TextExpander.App;

[JsonSourceGenerationOptions(PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase)]
[JsonSerializable(typeof(EditorLoad))]
[JsonSerializable(typeof(EditorColors))]
[JsonSerializable(typeof(EditorFonts))]
[JsonSerializable(typeof(EditorMessage))]
internal sealed partial class EditorJson : JsonSerializerContext { }
