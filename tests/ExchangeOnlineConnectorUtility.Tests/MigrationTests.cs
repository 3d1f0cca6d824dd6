using System.Diagnostics;
using System.Security.Cryptography;
using LiteDB;

namespace ExchangeOnlineConnectorUtility.Tests;

/// <summary>
/// The migration program started as the installer starts it, from a copy of its build output with
/// LocalDatabase.db beside it. The old token file lives in the LocalAppData the program's environment
/// gives (XDG_DATA_HOME, in the test folder); the new one in ProgramData (/usr/share), removed afterwards.
/// </summary>
[Collection("migration")]
public class MigrationTests : IDisposable
{
    private static readonly string NewToken = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
        "ExchangeConnectorUtility", "tokens", "msalcache.dat");
    private static readonly string[] NewTokenDirs = [Path.GetDirectoryName(NewToken)!, Path.GetDirectoryName(Path.GetDirectoryName(NewToken))!];

    private readonly string dir = Directory.CreateTempSubdirectory("migration-").FullName;
    private readonly string[] madeDirs = NewTokenDirs.Where(d => !Directory.Exists(d)).ToArray();
    private readonly byte[]? keptNewToken = File.Exists(NewToken) ? File.ReadAllBytes(NewToken) : null;

    private string Db => Path.Combine(dir, "LocalDatabase.db");
    private string OldToken => Path.Combine(dir, "localappdata", "ExchangeConnectorUtility", "tokens", "msal_cache.txt");

    public MigrationTests()
    {
        // The build output beside this test's: <root>/tests/<project>/bin/<configuration>/<framework>/
        var output = new DirectoryInfo(AppContext.BaseDirectory);
        string built = Path.Combine(output.Parent!.Parent!.Parent!.Parent!.Parent!.FullName,
            "src", "ExchangeOnlineUtilityMigration", "bin", output.Parent.Name, output.Name);
        foreach (string file in Directory.GetFiles(built))
        {
            File.Copy(file, Path.Combine(dir, Path.GetFileName(file)));
        }
        if (keptNewToken != null)
        {
            File.Delete(NewToken);
        }
    }

    public void Dispose()
    {
        if (keptNewToken != null)
        {
            File.WriteAllBytes(NewToken, keptNewToken);
        }
        else if (File.Exists(NewToken))
        {
            File.Delete(NewToken);
        }
        foreach (string made in madeDirs.Where(d => Directory.Exists(d) && !Directory.EnumerateFileSystemEntries(d).Any()))
        {
            Directory.Delete(made);
        }
        Directory.Delete(dir, recursive: true);
    }

    private (int Code, string Output) Run(params string[] args)
    {
        var start = new ProcessStartInfo(Environment.GetEnvironmentVariable("DOTNET_HOST_PATH") ?? "dotnet")
        {
            WorkingDirectory = dir,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
        };
        start.ArgumentList.Add(Path.Combine(dir, "ExchangeOnlineUtilityMigration.dll"));
        args.ToList().ForEach(start.ArgumentList.Add);
        start.Environment["XDG_DATA_HOME"] = Path.Combine(dir, "localappdata");
        using var process = Process.Start(start)!;
        process.StandardInput.Close(); // it waits for Enter after a failure
        string output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        return (process.ExitCode, output);
    }

    private BsonDocument[] Users(params BsonDocument[] write)
    {
        using var db = new LiteDatabase(Db);
        db.GetCollection("User").InsertBulk(write);
        return db.GetCollection("User").FindAll().OrderBy(u => u["_id"].AsInt32).ToArray();
    }

    private static BsonDocument[] OldUsers() =>
    [
        new() { ["_id"] = 1, ["EmailAddress"] = "ann@contoso.com", ["FirstName"] = "Ann", ["LastName"] = "Lee", ["PINHash"] = "9F86D081" },
        new() { ["_id"] = 2, ["EmailAddress"] = "bob@contoso.com", ["PINHash"] = "60303AE2" },
    ];

    [Fact]
    public void Migrate_moves_old_users_to_the_new_schema_and_the_token_cache_to_ProgramData()
    {
        BsonDocument[] old = Users(OldUsers());
        Directory.CreateDirectory(Path.GetDirectoryName(OldToken)!);
        File.WriteAllBytes(OldToken, ProtectedData.Protect("{\"AccessToken\":{}}"u8.ToArray(), null, DataProtectionScope.CurrentUser));

        Assert.Equal(0, Run("migrate").Code);

        BsonDocument[] migrated = Users();
        Assert.Equal(old.Length, migrated.Length);
        foreach (var (before, after) in old.Zip(migrated))
        {
            Assert.Equal(before["EmailAddress"], after["UserName"]);
            Assert.All(new[] { "_id", "EmailAddress", "FirstName", "LastName", "PINHash" }, f => Assert.Equal(before[f], after[f]));
        }
        Assert.Equal("{\"AccessToken\":{}}"u8.ToArray(),
            ProtectedData.Unprotect(File.ReadAllBytes(NewToken), null, DataProtectionScope.LocalMachine));
        Assert.False(File.Exists(OldToken));
        Assert.False(File.Exists(Path.ChangeExtension(Db, ".bk")));
    }

    [Fact]
    public void Migrate_without_the_old_token_file_restores_the_database_and_exits_1()
    {
        Users(OldUsers());
        byte[] before = File.ReadAllBytes(Db);

        var (code, output) = Run("migrate");

        Assert.Equal(1, code);
        Assert.Contains("Token cache file from the previous version was not found", output);
        Assert.Equal(before, File.ReadAllBytes(Db));
        Assert.False(File.Exists(Path.ChangeExtension(Db, ".bk")));
        Assert.False(File.Exists(NewToken));
    }

    [Fact]
    public void Check_leaves_a_database_in_the_new_schema_as_it_is()
    {
        Users(new BsonDocument { ["_id"] = 1, ["EmailAddress"] = "ann@contoso.com", ["UserName"] = "ann", ["PINHash"] = "9F86D081" });
        byte[] before = File.ReadAllBytes(Db);

        Assert.Equal(0, Run("check").Code);

        Assert.Equal(before, File.ReadAllBytes(Db));
        Assert.False(File.Exists(NewToken));
    }

    [Theory]
    [InlineData("Incorrect arguments provided.")]
    [InlineData("Unknown command: upgrade", "upgrade")]
    public void A_missing_or_unknown_argument_exits_1(string message, params string[] args)
    {
        var (code, output) = Run(args);

        Assert.Equal(1, code);
        Assert.Contains(message, output);
    }
}
