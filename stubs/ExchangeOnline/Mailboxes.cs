using System.Text;

namespace ExchangeOnline;

/// <summary>
/// The stand-in's mailboxes, one folder each under the root:
/// &lt;root&gt;/&lt;address&gt;/token holds the bearer token accepted for that mailbox,
/// &lt;root&gt;/&lt;address&gt;/inbox/*.eml are the messages POP3 serves (in file-name order),
/// &lt;root&gt;/&lt;address&gt;/received/*.eml are the messages SMTP delivered to it.
/// </summary>
public class Mailboxes(string root)
{
    public string Inbox(string address) => Path.Combine(root, address, "inbox");

    public string Received(string address) => Path.Combine(root, address, "received");

    /// <summary>Checks a SASL XOAUTH2 initial response ("user=…\x01auth=Bearer …\x01\x01", base64); gives the mailbox it opens, or null.</summary>
    public string? Authenticate(string base64)
    {
        string text;
        try
        {
            text = Encoding.UTF8.GetString(Convert.FromBase64String(base64));
        }
        catch (FormatException)
        {
            return null;
        }

        string? user = null, token = null;
        foreach (string part in text.Split('\x01'))
        {
            if (part.StartsWith("user=")) user = part[5..];
            else if (part.StartsWith("auth=Bearer ")) token = part[12..];
        }
        if (user == null || token == null || user.Contains('/') || user.Contains(".."))
        {
            return null;
        }

        string tokenFile = Path.Combine(root, user, "token");
        return File.Exists(tokenFile) && File.ReadAllText(tokenFile).Trim() == token ? user : null;
    }
}
