namespace EllaNo.Core.Interfaces;

/// <summary>
/// A Microsoft account signed in through the GUI, with its generated PIN and the PIN's hash.
/// </summary>
public class RegisteredUser
{
    public bool registrationStatus;
    public string email;
    public string firstName;
    public string lastName;
    public string userName;
    public string PIN;
    public string hashPIN;
}
