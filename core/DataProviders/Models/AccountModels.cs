/*
 * Entity classes for refresh tokens, the session each token was issued to, and the roles a player
 * holds; they carry data only.
 */
using ALDENO.Types;

namespace ALDENO.DataProviders.Models;

public class RefreshTokenModel
{
    public int Id { get; set; }
    public int PlayerId { get; set; }
    public string Token { get; set; } = string.Empty;
    public DateTime Expires { get; set; }
    public DateTime Created { get; set; }
    public DateTime? Revoked { get; set; }
    public PlayerSessionModel? Session { get; set; }
}

/// <summary>The client that a refresh token was issued to.</summary>
public class PlayerSessionModel
{
    public int Id { get; set; }
    public ClientApp? ClientApp { get; set; }
    public string? AppVersion { get; set; }
    public string? ClientInfo { get; set; }
    public string? UserAgent { get; set; }
    public string? IpAddress { get; set; }
}

public class PlayerRoleModel
{
    public int Id { get; set; }
    public int PlayerId { get; set; }
    /// <summary>
    /// Each row holds a single Role, so a player with several roles has several rows.
    /// </summary>
    public Role Role { get; set; }
}
