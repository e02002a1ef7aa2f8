/*
 * Sets up what all tests share: a data folder of the run's own, the repository root, random EIKs,
 * a throw-away Firebird database built from the schema script, and the platform server process on
 * a free loopback port. MistralDatabase and PlatformStubFixture remove what they made in Dispose.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.CompilerServices;
using FastEdiMistral.Models;
using FastEdiMistral.Services;
using FirebirdSql.Data.FirebirdClient;
using FirebirdSql.Data.Isql;

// Settings, notices and logs are files shared by the whole run, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace FastEdiMistral.Tests;

internal static class TestEnvironment
{
    /// <summary>Settings, notices and logs go to a folder of this run's own, not the user's profile.</summary>
    [ModuleInitializer]
    internal static void UseOwnDataFolder()
    {
        // A module initializer runs before any test code, so settings, notices and logs under
        // XDG_DATA_HOME never touch the user's own files.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateTempSubdirectory("fastedi-tests-").FullName);
        Directory.CreateDirectory(Path.GetDirectoryName(AppSettings.SettingsPath)!);
    }

    /// <summary>
    /// Walks up from the test binaries to the first folder that holds a stubs directory.
    /// </summary>
    public static string RepoRoot { get; } = FindRepoRoot(AppContext.BaseDirectory);

    /// <summary>
    /// A random nine-digit number, so each enrolled tenant gets its own EIK.
    /// </summary>
    public static string NewEik() => Random.Shared.NextInt64(100_000_000, 1_000_000_000).ToString();

    private static string FindRepoRoot(string dir) =>
        Directory.Exists(Path.Combine(dir, "stubs")) ? dir : FindRepoRoot(Path.GetDirectoryName(dir.TrimEnd('/'))!);
}

/// <summary>A fresh database on the local Firebird server, made from stubs/mistral-schema.sql.</summary>
public sealed class MistralDatabase : IDisposable
{
    /// <summary>
    /// A GUID in the file name keeps the databases of different tests apart.
    /// </summary>
    public AppSettings Settings { get; } = new()
    {
        FirebirdDataSource = "127.0.0.1",
        FirebirdDatabase = Path.Combine(Path.GetTempPath(), $"fastedi-test-{Guid.NewGuid():N}.fdb"),
    };

    public MistralDatabase()
    {
        // Creates the database first, then parses the whole schema script and runs it as one batch
        // on a new connection.
        FbConnection.CreateDatabase(Settings.BuildConnectionString(), overwrite: true);
        using var conn = new FbConnection(Settings.BuildConnectionString());
        conn.Open();
        var script = new FbScript(File.ReadAllText(Path.Combine(TestEnvironment.RepoRoot, "stubs", "mistral-schema.sql")));
        script.Parse();
        var batch = new FbBatchExecution(conn);
        batch.AppendSqlStatements(script);
        batch.Execute();
    }

    /// <summary>Runs one statement with its values as parameters @p0, @p1, ...</summary>
    public void Execute(string sql, params object?[] values)
    {
        // Each call opens and closes its own connection, and a null value is sent as DBNull so SQL
        // NULL reaches the table.
        using var conn = new FbConnection(Settings.BuildConnectionString());
        conn.Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = sql;
        for (var i = 0; i < values.Length; i++)
            cmd.Parameters.AddWithValue("@p" + i, values[i] ?? DBNull.Value);
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Drops the database on the server once the test is done.
    /// </summary>
    public void Dispose() => FbConnection.DropDatabase(Settings.BuildConnectionString());
}

/// <summary>The platform stand-in (stubs/PlatformStub), started on a free loopback port.</summary>
public sealed class PlatformStubFixture : IDisposable
{
    private readonly Process _process;

    public string BaseUrl { get; }
    public string UpdatesDir { get; } = Directory.CreateTempSubdirectory("fastedi-updates-").FullName;

    public PlatformStubFixture()
    {
        // Binding port 0 lets the OS pick a free port, which is then released and handed to the
        // server process.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        BaseUrl = $"http://127.0.0.1:{((IPEndPoint)listener.LocalEndpoint).Port}";
        listener.Stop();

        // This assembly's build configuration selects the matching output folder of the server
        // project.
        var config = typeof(PlatformStubFixture).Assembly.GetCustomAttribute<AssemblyConfigurationAttribute>()!.Configuration;
        var dir = Path.Combine(TestEnvironment.RepoRoot, "stubs", "PlatformStub", "bin", config, "net10.0");
        var start = new ProcessStartInfo("dotnet") { WorkingDirectory = dir };
        foreach (var arg in new[] { Path.Combine(dir, "PlatformStub.dll"), "--urls", BaseUrl, "--updates", UpdatesDir })
            start.ArgumentList.Add(arg);
        start.Environment["Logging__LogLevel__Default"] = "Warning";
        _process = Process.Start(start)!;

        using var http = new HttpClient();
        // Polls the bootstrap endpoint every 200 ms. After 100 failed tries the filter no longer
        // matches, and the exception ends the constructor.
        for (var tries = 0; ; tries++)
        {
            try
            {
                http.GetAsync(BaseUrl + "/api/install/bootstrap").GetAwaiter().GetResult().EnsureSuccessStatusCode();
                return;
            }
            catch when (tries < 100)
            {
                Thread.Sleep(200);
            }
        }
    }

    /// <summary>A tenant enrolled through the program's own client, the way the start does it.</summary>
    public async Task<AppSettings> EnrollAsync(string name)
    {
        // A fresh EIK on each call keeps every enrolled tenant distinct.
        var settings = new AppSettings { PlatformBaseUrl = BaseUrl, CompanyEik = TestEnvironment.NewEik() };
        var result = await new PlatformEnrollmentClient().RegisterAsync(
            settings, new MyCompanyRef { Name = name, Eik = settings.CompanyEik });
        Assert.True(result.Ok, result.Error);
        settings.PlatformApiKey = result.ApiKey!;
        settings.PlatformTenantKey = result.TenantKey!;
        return settings;
    }

    public void Dispose()
    {
        // Kills the whole process tree so that no server is left running on the port.
        _process.Kill(entireProcessTree: true);
        _process.Dispose();
    }
}
