namespace EllaNo.Core.Shared;

/// <summary>
/// The service's answer on the management pipe.
/// </summary>
public class ServiceOperationResponse
{
    public ServiceOperationResultStatus Status { get; set; } = ServiceOperationResultStatus.UNKNOWN;
    public string? ErrorMessage { get; set; }
    public bool IsSuccess { get; set; }
    public string? Data { get; set; }

    public ServiceOperationResponse()
    {
    }

    public ServiceOperationResponse(bool isSuccess)
    {
        IsSuccess = isSuccess;
        Status = isSuccess ? ServiceOperationResultStatus.OK : ServiceOperationResultStatus.OK_WITH_DATA;
    }
}
