namespace SolveLor.Entities.Models;

/// <summary>
/// A printer login, stored in the LiteDB collection "User".
/// </summary>
public class User : BaseEntity
{
    public string? UserName { get; set; }
    public string? EmailAddress { get; set; }
    public string? FirstName { get; set; }
    public string? LastName { get; set; }
    public string? PINHash { get; set; }
}
