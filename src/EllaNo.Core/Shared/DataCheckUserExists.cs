namespace EllaNo.Core.Shared;

public class DataCheckUserExists
{
    public bool UserExists { get; set; }

    public DataCheckUserExists(bool userExists)
    {
        UserExists = userExists;
    }
}
