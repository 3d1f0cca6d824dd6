namespace EllaNo.Core.Shared;

public enum ServiceOperationResultStatus
{
    /// <summary>The service did what was asked.</summary>
    OK,
    /// <summary>The service answered but the operation failed; details are in Data.</summary>
    OK_WITH_DATA,
    /// <summary>The service could not be reached.</summary>
    ServiceDown,
    UNKNOWN,
    ClientException,
    InvalidSchema,
    InternalServerError,
}
