using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace TextExpander.Core.Sync;

[JsonSourceGenerationOptions(PropertyNamingPolicy = JsonKnownNamingPolicy.SnakeCaseLower)]
[JsonSerializable(typeof(List<SnippetRow>))]
[JsonSerializable(typeof(PushRequest))]
[JsonSerializable(typeof(PkceRequest))]
[JsonSerializable(typeof(RefreshRequest))]
[JsonSerializable(typeof(TokenResponse))]
internal sealed partial class SupabaseJson : JsonSerializerContext;
