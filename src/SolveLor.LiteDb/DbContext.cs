/*
 * Exposes one LiteDB database through IDbContext, either injected directly or opened from the file
 * named in LiteDbOptions.
 */
using SolveLor.Abstractions;
using LiteDB;
using Microsoft.Extensions.Options;

namespace SolveLor.LiteDb;

public class DbContext : IDbContext<ILiteDatabase>
{
    public ILiteDatabase Database { get; }

    public DbContext(ILiteDatabase database)
    {
        Database = database;
    }

    public DbContext(IOptions<LiteDbOptions> options)
    {
        var dbSettings = options.Value;
        var databaseName = dbSettings.LocalDatabase;
        // Shared connection mode lets several processes open the same database file.
        Database = new LiteDatabase($"Filename={databaseName}; Connection=Shared;");
    }
}
