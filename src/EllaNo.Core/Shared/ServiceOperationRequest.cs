namespace EllaNo.Core.Shared;

/// <summary>
/// A request sent on the management pipe: the endpoint's name and its payload (JSON or plain text).
/// </summary>
public class ServiceOperationRequest
{
    public string Endpoint { get; set; }
    public string Payload { get; set; }

    public ServiceOperationRequest(string endpoint, string payload)
    {
        Endpoint = endpoint;
        Payload = payload;
    }

    public override string ToString() => $"{Endpoint} ({Payload?.Length ?? 0} characters of payload)";
}
