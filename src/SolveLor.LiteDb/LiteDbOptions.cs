/*
 * Holds the database file name used by DbContext and LiteDbRepository.
 */
namespace SolveLor.LiteDb;

public class LiteDbOptions
{
    public string? LocalDatabase { get; set; }
}
