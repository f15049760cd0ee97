namespace TextExpander.Core.Sync;

/// <summary>The PKCE code exchange: the code the browser brought back and the verifier behind its challenge.</summary>
internal sealed record PkceRequest(string AuthCode, string CodeVerifier);
