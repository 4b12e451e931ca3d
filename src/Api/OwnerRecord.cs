namespace Chassis.Api;

/// <summary>Whose a vehicle is.</summary>
public sealed class OwnerRecord
{
    /// <summary>The owner's guid.</summary>
    public string Owner = string.Empty;

    /// <summary>Whether it is locked.</summary>
    public bool Locked;
}
