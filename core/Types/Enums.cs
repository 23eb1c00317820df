namespace ALDENO.Types;

/// <summary>
/// A rating line of a player. The other names of a hand are read as that hand; the first name of each value is the one
/// written to JSON.
/// </summary>
public enum HandType
{
    Unknown = 0,
    Left = 1,
    LeftHand = Left,
    Subjective = Left,
    Backhand = Left,
    Defensive = Left,
    Pingpong = Left,
    FourPool = Left,
    Right = 2,
    Attacking = Right,
    Weak = Right,
}

public enum ImageType
{
    Avatar = 0,
}

public enum Role
{
    Admin = 1,
    SupportAdmin = 2,
}

public enum ClientApp
{
    Browser = 1,
    Android = 2,
    iOS = 3,
    Windows = 4,
}

/// <summary>Rating systems besides this one that a player may link a profile of.</summary>
public enum OtherRatingSystem
{
    Other = 0,
    Rttf = 1,
    Ittf = 2,
}
