using System.Text.Json.Serialization;
using TextExpander.Core.Sync;

namespace TextExpander.App.Services
{
    /// <summary>
    /// Source-generated System.Text.Json serializer context for <see cref="TextExpander.Core.Sync.SyncSession"/>.
    /// </summary>
    [JsonSerializable(typeof(SyncSession))]
    internal sealed partial class SessionJson : JsonSerializerContext
    {
    }
}
