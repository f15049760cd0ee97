#pragma warning disable

namespace TextExpander.Core.Sync
{
    using global::System.Text.Json.Serialization;

    [JsonSourceGenerationOptions(PropertyNamingPolicy = JsonKnownNamingPolicy.SnakeCaseLower)]
    [JsonSerializable(typeof(global::System.Collections.Generic.List<global::TextExpander.Core.Sync.SnippetRow>))]
    [JsonSerializable(typeof(global::TextExpander.Core.Sync.PushRequest))]
    [JsonSerializable(typeof(global::TextExpander.Core.Sync.PkceRequest))]
    [JsonSerializable(typeof(global::TextExpander.Core.Sync.RefreshRequest))]
    [JsonSerializable(typeof(global::TextExpander.Core.Sync.TokenResponse))]
    internal sealed partial class SupabaseJson : global::System.Text.Json.Serialization.JsonSerializerContext
    {
    }
}
