/*
 * Exposes a LiteDB repository through IRepository, built either from a given instance or from the
 * LiteDbOptions file name.
 */
using SolveLor.Abstractions;
using LiteDB;
using Microsoft.Extensions.Options;

namespace SolveLor.LiteDb;

public class LiteDbRepository : IRepository<ILiteRepository>
{
    public ILiteRepository Repository { get; }
    
    public LiteDbRepository(ILiteRepository repository)
    {
        Repository = repository;
    }

    public LiteDbRepository(IOptions<LiteDbOptions> options)
    {
        var dbSettings = options.Value;
        var databaseName = dbSettings.LocalDatabase;
        // Uses the same connection string as DbContext, so both can share one file.
        Repository = new LiteRepository($"Filename={databaseName}; Connection=Shared;");
    }
}
