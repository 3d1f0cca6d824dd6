using LiteDB;
using Microsoft.Extensions.DependencyInjection;
using SolveLor.Entities.Models;
using SolveLor.LiteDb;
using SolveLor.Service;
using SolveLor.Service.Extensions;

namespace ExchangeOnlineConnectorUtility.Tests;

/// <summary>
/// The entity service as the service program registers it: AddRepository and AddDataService over a LiteDB file.
/// </summary>
public class EntityServiceTests : IDisposable
{
    private readonly string _dbPath = Path.Combine(Path.GetTempPath(), $"entity-{Guid.NewGuid():N}.db");
    private readonly ServiceProvider _provider;

    public EntityServiceTests()
    {
        var services = new ServiceCollection();
        services.Configure<LiteDbOptions>(o => o.LocalDatabase = _dbPath);
        services.AddRepository();
        services.AddDataService<User>();
        services.AddDataService<Server>();
        _provider = services.BuildServiceProvider();
    }

    public void Dispose()
    {
        _provider.Dispose();
        File.Delete(_dbPath);
    }

    [Fact]
    public void Users_are_inserted_found_updated_upserted_and_deleted()
    {
        var users = _provider.GetRequiredService<IEntityService<User>>();

        users.Insert(new User { UserName = "scan1", EmailAddress = "a@contoso.com", PINHash = "AA" });
        users.Insert(new User { UserName = "scan2", EmailAddress = "b@contoso.com", PINHash = "BB" });
        var first = users.FindMany(u => u.UserName == "scan1").Single();
        Assert.Equal("a@contoso.com", users.FindOne(first.Id).EmailAddress);

        first.UserName = "scanner-1";
        Assert.True(users.Update(first));
        Assert.Equal("scanner-1", users.FindOne(first.Id).UserName);

        Assert.True(users.Upsert(new User { Id = 50, UserName = "scan3", EmailAddress = "c@contoso.com" }));
        Assert.False(users.Upsert(new User { Id = 50, UserName = "scan3", EmailAddress = "d@contoso.com" }));
        Assert.Equal("d@contoso.com", users.FindOne(50).EmailAddress);

        Assert.True(users.Delete(first.Id));
        Assert.False(users.Delete(first.Id));
        Assert.Equal(2, users.DeleteMany(u => u.EmailAddress != null));
        Assert.Empty(users.FindAll());
    }

    [Fact]
    public void Entities_are_stored_in_the_collections_the_migration_program_reads()
    {
        var servers = _provider.GetRequiredService<IEntityService<Server>>();
        var users = _provider.GetRequiredService<IEntityService<User>>();
        servers.Upsert(new Server { Id = 1, IPV4Address = "127.0.0.1", PopPortNumber = 110, SMTP_SSL_TLS = MailServerSecurityMode.STARTTLS });
        users.Insert(new User { UserName = "scan1", EmailAddress = "a@contoso.com", FirstName = "Ann", LastName = "Lee", PINHash = "AA" });
        _provider.Dispose();

        using var db = new LiteDatabase($"Filename={_dbPath}; Connection=Shared;");
        var server = db.GetCollection("Server").FindById(1);
        Assert.Equal(110, server["PopPortNumber"].AsInt32);
        Assert.Equal("STARTTLS", server["SMTP_SSL_TLS"].AsString);
        var user = db.GetCollection("User").FindAll().Single();
        foreach (var field in new[] { "UserName", "EmailAddress", "FirstName", "LastName", "PINHash" })
        {
            Assert.True(user.ContainsKey(field), field);
        }
    }
}
