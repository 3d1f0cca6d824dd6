using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json.Nodes;
using EllaNo.Core;
using LiteDB;
using SolveLor.Entities.Models;

namespace ExchangeOnlineConnectorUtility.Tests;

/// <summary>
/// The tests that start the service program. They share machine-wide state (the service's MSAL cache file, a trusted
/// certificate), so they run one after another, and one test run at a time holds the machine (see <see cref="ServiceHost"/>).
/// </summary>
[CollectionDefinition("service")]
public class ServiceTestsCollection : ICollectionFixture<ServiceHost>
{
}

/// <summary>
/// Starts the service program as it ships, with its stand-ins, as processes: the Exchange Online stand-in (POP3 and SMTP,
/// certificate for localhost made trusted for the current user, mailboxes under <see cref="MailRoot"/>) and a Printer
/// stand-in of an accepted maker. Seeds the service's MSAL cache, through MSALUserManager.SetTokenCache, with an unexpired
/// access token for <see cref="Email"/>, which the Exchange Online stand-in accepts. Each <see cref="StartService"/> runs
/// the service in a folder of its own, with its appservicesettings.json and LiteDB (the server record given and the user
/// <see cref="Login"/> with the hash of <see cref="Pin"/>). Everything is stopped and removed at the end.
/// </summary>
public sealed class ServiceHost : IDisposable
{
    public const string Login = "scanner1", Pin = "K7Q2M9X4B1Z8C3V6", Email = "anna@contoso.com", AccessToken = "anna-access-token-1";
    public const string AcceptedMaker = "Jalrovik Corporation";

    private const string CertificateMark = "Exchange Online stand-in ";
    private static readonly string MsalCacheFile = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + "\\ExchangeConnectorUtility\\tokens\\msalcache.dat";
    private readonly FileStream _machineLock;
    private X509Certificate2? _trusted;
    private byte[]? _cacheBefore;
    private bool _cacheSeeded;
    private readonly List<Process> _processes = new();
    private int _services;

    public string Root { get; } = Directory.CreateTempSubdirectory("eocu-").FullName;
    public string MailRoot => Path.Combine(Root, "mail");
    public int PrinterPort { get; } = FreePort();
    public int ExchangePop3Port { get; } = FreePort();
    public int ExchangeSmtpPort { get; } = FreePort();

    public ServiceHost()
    {
        _machineLock = LockMachine();
        try
        {
            Setup();
        }
        catch
        {
            Dispose();
            throw;
        }
    }

    private void Setup()
    {
        Directory.CreateDirectory(Path.Combine(MailRoot, Email));
        File.WriteAllText(Path.Combine(MailRoot, Email, "token"), AccessToken);

        // The subject is of this run only: OpenSSL looks a trusted root up by its subject, and so would take another.
        using RSA key = RSA.Create(2048);
        var request = new CertificateRequest($"CN=localhost, OU={CertificateMark}{Guid.NewGuid():N}", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        var names = new SubjectAlternativeNameBuilder();
        names.AddDnsName("localhost");
        request.CertificateExtensions.Add(names.Build());
        request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(new OidCollection { new Oid("1.3.6.1.5.5.7.3.1") }, false));
        // A root of its own (OpenSSL trusts a self-signed certificate as an anchor only so); no revocation to check.
        request.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
        request.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.DigitalSignature | X509KeyUsageFlags.KeyEncipherment | X509KeyUsageFlags.KeyCertSign, false));
        using X509Certificate2 certificate = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(30));
        string pfx = Path.Combine(Root, "localhost.pfx");
        File.WriteAllBytes(pfx, certificate.Export(X509ContentType.Pfx));
        _trusted = X509CertificateLoader.LoadCertificate(certificate.RawData);
        using (var root = new X509Store(StoreName.Root, StoreLocation.CurrentUser))
        {
            root.Open(OpenFlags.ReadWrite);
            // Left by a test run that was ended before it cleaned up.
            root.RemoveRange(new X509Certificate2Collection(root.Certificates.Where(c => c.Subject.Contains(CertificateMark)).ToArray()));
            root.Add(_trusted);
        }

        _cacheBefore = File.Exists(MsalCacheFile) ? File.ReadAllBytes(MsalCacheFile) : null;
        _cacheSeeded = true;
        var msal = new MSALUserManager();
        msal.Initialize().GetAwaiter().GetResult();
        msal.SetTokenCache(MsalCache(Email, AccessToken));

        StartStandIn("ExchangeOnline", MailRoot, pfx, ExchangePop3Port.ToString(), ExchangeSmtpPort.ToString());
        StartStandIn("Printer", PrinterPort.ToString(), AcceptedMaker);
    }

    /// <summary>A server record on 127.0.0.1 with free ports.</summary>
    public static Server Record(MailServerSecurityMode pop3Mode = MailServerSecurityMode.None, MailServerSecurityMode smtpMode = MailServerSecurityMode.None) => new()
    {
        Id = 1, HostName = "localhost", IPV4Address = "127.0.0.1", PopPortNumber = FreePort(), SmtpPortNumber = FreePort(),
        POP_SSL_TLS = pop3Mode, SMTP_SSL_TLS = smtpMode,
    };

    /// <summary>Starts a Printer stand-in answering with the maker given; gives its port.</summary>
    public int StartPrinter(string maker)
    {
        int port = FreePort();
        StartStandIn("Printer", port.ToString(), maker);
        return port;
    }

    /// <summary>Starts the service with the server record given (none: the service writes its default) and, when the
    /// record is there, waits until its ports listen. The printer check asks the Printer stand-in on printerPort.</summary>
    public ServiceProcess StartService(Server? record, int? printerPort = null, bool waitListening = true)
    {
        string folder = Path.Combine(Root, $"service{++_services}");
        string build = Output(Path.Combine("src", "ExchangeOnlineConnectorUtility.Service"));
        // Without a database that a run of the service by hand may have left beside it.
        foreach (string file in Directory.GetFiles(build, "*", SearchOption.AllDirectories).Where(f => !f.EndsWith(".db")))
        {
            string target = Path.Combine(folder, Path.GetRelativePath(build, file));
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            File.Copy(file, target);
        }
        File.WriteAllText(Path.Combine(folder, "appservicesettings.json"), new JsonObject
        {
            ["ConnectionStrings"] = new JsonObject { ["LocalDatabase"] = Path.Combine(folder, "LocalDatabase.db") },
            ["SoapSettingStrings"] = new JsonObject { ["Port"] = printerPort ?? PrinterPort, ["UseTLS"] = false, ["Timeout"] = 10000 },
            ["MicrosoftServerSettingStrings"] = new JsonObject { ["Pop3Host"] = "localhost", ["Pop3Port"] = ExchangePop3Port, ["SmtpHost"] = "localhost", ["SmtpPort"] = ExchangeSmtpPort },
        }.ToJsonString());
        using (var db = new LiteRepository($"Filename={Path.Combine(folder, "LocalDatabase.db")}; Connection=Shared;"))
        {
            if (record != null)
            {
                db.Upsert(record);
            }
            db.Insert(new User { UserName = Login, EmailAddress = Email, FirstName = "Anna", LastName = "Lee", PINHash = PasswordPBKDF2Hasher.HashSHA256(Pin) });
        }

        var service = new ServiceProcess(folder, Start(folder, Path.Combine(folder, "ExchangeOnlineConnectorUtility.Service.dll")));
        if (record != null && waitListening)
        {
            service.WaitListening(record.PopPortNumber!.Value);
            service.WaitListening(record.SmtpPortNumber!.Value);
        }
        return service;
    }

    public void Dispose()
    {
        foreach (Process process in _processes)
        {
            Stop(process);
        }
        if (_trusted != null)
        {
            using var root = new X509Store(StoreName.Root, StoreLocation.CurrentUser);
            root.Open(OpenFlags.ReadWrite);
            root.Remove(_trusted);
        }
        if (_cacheBefore != null)
        {
            File.WriteAllBytes(MsalCacheFile, _cacheBefore);
        }
        else if (_cacheSeeded)
        {
            File.Delete(MsalCacheFile);
        }
        Directory.Delete(Root, true);
        _machineLock.Dispose();
    }

    public static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    internal static void Stop(Process process)
    {
        try
        {
            process.Kill(true);
            process.WaitForExit(10000);
        }
        catch (InvalidOperationException)
        {
            // Already gone.
        }
        process.Dispose();
    }

    private static string Output(string project)
    {
        var metadata = typeof(ServiceHost).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>().ToDictionary(a => a.Key, a => a.Value!);
        return Path.Combine(metadata["RepoRoot"], project, metadata["BuildOutput"]);
    }

    private Process Start(string workingDirectory, string dll, params string[] args)
    {
        var start = new ProcessStartInfo("dotnet") { WorkingDirectory = workingDirectory, RedirectStandardOutput = true, RedirectStandardInput = true };
        // MSAL's calls to Microsoft's sign-in host (a token refresh) go to a proxy on this machine where nothing listens.
        start.Environment["HTTPS_PROXY"] = "http://127.0.0.1:9";
        start.ArgumentList.Add(dll);
        foreach (string arg in args)
        {
            start.ArgumentList.Add(arg);
        }
        Process process = Process.Start(start)!;
        _processes.Add(process);
        return process;
    }

    private void StartStandIn(string name, params string[] args)
    {
        Process process = Start(Root, Path.Combine(Output(Path.Combine("stubs", name)), name + ".dll"), args);
        Task<string?> ready = process.StandardOutput.ReadLineAsync();
        if (!ready.Wait(TimeSpan.FromSeconds(30)) || ready.Result != "READY")
        {
            throw new InvalidOperationException($"The {name} stand-in did not start.");
        }
    }

    /// <summary>Waits (up to 10 minutes) until no other test run on this machine holds the service tests' lock.</summary>
    private static FileStream LockMachine()
    {
        string path = Path.Combine(Path.GetTempPath(), "eocu-service-tests.lock");
        var deadline = DateTime.UtcNow.AddMinutes(10);
        while (true)
        {
            try
            {
                return new FileStream(path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
            }
            catch (IOException) when (DateTime.UtcNow < deadline)
            {
                Thread.Sleep(500);
            }
        }
    }

    /// <summary>An MSAL v3 token cache as MSAL writes it after a sign-in of address to the service's app: account, ID token,
    /// refresh token, and an access token for the service's scopes valid for a day.</summary>
    private static byte[] MsalCache(string address, string accessToken)
    {
        const string client = "28556463-b815-4370-a0c1-110220142e83", env = "login.microsoftonline.com";
        const string oid = "00000000-0000-0000-66f3-3332eca7ea81", tid = "9188040d-6c67-4c5b-b112-36a304b66dad";
        const string home = oid + "." + tid, scopes = "https://outlook.office.com/SMTP.Send https://outlook.office.com/POP.AccessAsUser.All";
        long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds(), expires = now + 86400;
        static string Base64Url(string text) => Convert.ToBase64String(Encoding.UTF8.GetBytes(text)).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        string idToken = Base64Url("{\"alg\":\"none\",\"typ\":\"JWT\"}") + "." + Base64Url(new JsonObject
        {
            ["aud"] = client, ["iss"] = $"https://{env}/{tid}/v2.0", ["iat"] = now, ["nbf"] = now, ["exp"] = expires,
            ["oid"] = oid, ["tid"] = tid, ["sub"] = "anna-subject", ["preferred_username"] = address, ["name"] = "Anna Lee", ["ver"] = "2.0",
        }.ToJsonString()) + ".";
        JsonObject Credential(string type, string secret, string? realm = null, string? target = null)
        {
            var entry = new JsonObject { ["home_account_id"] = home, ["environment"] = env, ["client_id"] = client, ["credential_type"] = type, ["secret"] = secret };
            if (realm != null) entry["realm"] = realm;
            if (target != null)
            {
                entry["target"] = target;
                entry["token_type"] = "Bearer";
                entry["cached_at"] = now.ToString();
                entry["expires_on"] = expires.ToString();
                entry["extended_expires_on"] = expires.ToString();
            }
            return entry;
        }
        return Encoding.UTF8.GetBytes(new JsonObject
        {
            ["Account"] = new JsonObject { [$"{home}-{env}-{tid}"] = new JsonObject { ["home_account_id"] = home, ["environment"] = env, ["realm"] = tid, ["local_account_id"] = oid, ["username"] = address, ["name"] = "Anna Lee", ["authority_type"] = "MSSTS" } },
            ["IdToken"] = new JsonObject { [$"{home}-{env}-idtoken-{client}-{tid}-"] = Credential("IdToken", idToken, tid) },
            ["RefreshToken"] = new JsonObject { [$"{home}-{env}-refreshtoken-{client}--"] = Credential("RefreshToken", "anna-refresh-token") },
            ["AccessToken"] = new JsonObject { [$"{home}-{env}-accesstoken-{client}-{tid}-{scopes.ToLowerInvariant()}"] = Credential("AccessToken", accessToken, tid, scopes) },
        }.ToJsonString());
    }
}

/// <summary>A running service program; its standard output is kept.</summary>
public sealed class ServiceProcess : IDisposable
{
    private readonly Process _process;
    private readonly StringBuilder _output = new();

    internal ServiceProcess(string folder, Process process)
    {
        Folder = folder;
        _process = process;
        _process.OutputDataReceived += (s, e) => { lock (_output) _output.AppendLine(e.Data); };
        _process.BeginOutputReadLine();
    }

    public string Folder { get; }
    public string Database => Path.Combine(Folder, "LocalDatabase.db");

    public string Output
    {
        get { lock (_output) return _output.ToString(); }
    }

    /// <summary>Waits until the service has printed text; fails after 30 seconds or when the service has exited.</summary>
    public void WaitForOutput(string text) => WaitUntil(() => Output.Contains(text), $"output \"{text}\"");

    /// <summary>Waits until something listens on 127.0.0.1:port: it cannot be bound any more. (With SO_REUSEADDR the probe,
    /// which never listens, does not keep the service from binding the port.)</summary>
    public void WaitListening(int port) => WaitUntil(() =>
    {
        using var probe = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
        probe.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
        try
        {
            probe.Bind(new IPEndPoint(IPAddress.Loopback, port));
            return false;
        }
        catch (SocketException)
        {
            return true;
        }
    }, $"port {port} listening");

    /// <summary>Stops the service (killed, as a stopped Windows service would be ended).</summary>
    public void Dispose() => ServiceHost.Stop(_process);

    private void WaitUntil(Func<bool> done, string what)
    {
        var deadline = DateTime.UtcNow.AddSeconds(30);
        while (!done())
        {
            if (_process.HasExited || DateTime.UtcNow > deadline)
            {
                throw new TimeoutException($"The service did not reach {what}. Its output:\n{Output}");
            }
            Thread.Sleep(100);
        }
    }
}
