namespace Zennevio.Cad;

/// <summary>
/// Environment switch that forces licence enforcement in a build without a public key. The names are
/// not in the repository: each member returns its own name.
/// </summary>
internal static class EnvKeys
{
    public static string PublicKey => nameof(PublicKey);
    public static string PublicKeyOffToken => nameof(PublicKeyOffToken);
}
