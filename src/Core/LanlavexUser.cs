/*
 * Holds a user's id, login, nickname and avatar URL, each defaulting to empty.
 */
namespace Sellelix.Core;

public sealed class LanlavexUser
{
    public string Id { get; set; } = "";
    public string Login { get; set; } = "";
    public string Nickname { get; set; } = "";
    public string AvatarUrl { get; set; } = "";
}
