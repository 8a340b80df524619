/*
 * One saved login: a random 32-hex-digit Id, host, username, secret, local creation time, and
 * LastUsed starting at MinValue.
 */
namespace Sellelix.Core;

public sealed class VaultEntry
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string Host { get; set; } = "";
    public string Username { get; set; } = "";
    public string Secret { get; set; } = "";
    public DateTime Created { get; set; } = DateTime.Now;
    public DateTime LastUsed { get; set; } = DateTime.MinValue;
}
