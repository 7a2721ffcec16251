using SqlServerStandIn;

namespace PridaNix.Tests;

/// <summary>
/// Starts the SQL Server stand-in (stubs/SqlServerStandIn) on a free port over a data file:
/// the shipped sample by default; a fixture deriving from it passes its own file (and login).
/// </summary>
public class StandInFixture : IDisposable
{
    private readonly StandInServer _server;
    private readonly string _login;
    private readonly string _password;

    public StandInFixture() : this(SamplePath("sample.json")) { }

    protected StandInFixture(string dataFile, string login = "investigator", string password = "Inv3stigate!")
    {
        _login = login;
        _password = password;
        _server = new StandInServer(dataFile);
        _server.Start();
    }

    public string ConnectionString => ConnectionStringFor(_login, _password);

    public string ConnectionStringFor(string login, string password) =>
        $"Data Source=127.0.0.1,{_server.Port};User ID={login};Password={password};Encrypt=False;TrustServerCertificate=True;Pooling=false";

    /// <summary>A file in stubs/SqlServerStandIn/sample, found by walking up to the folder holding PridaNix.sln.</summary>
    public static string SamplePath(string fileName)
    {
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (dir != null && !File.Exists(Path.Combine(dir.FullName, "PridaNix.sln")))
            dir = dir.Parent;
        if (dir == null)
            throw new DirectoryNotFoundException("PridaNix.sln not found above " + AppContext.BaseDirectory);
        return Path.Combine(dir.FullName, "stubs", "SqlServerStandIn", "sample", fileName);
    }

    public void Dispose() => _server.Dispose();
}
