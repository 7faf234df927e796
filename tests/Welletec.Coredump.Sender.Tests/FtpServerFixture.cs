using System.Diagnostics;
using System.Net.Sockets;

namespace Welletec.Tests;

/// <summary>
/// A pyftpdlib server on 127.0.0.1:21 (reports.example maps there) with the accounts the senders name,
/// each in its own home folder. Test assemblies run at once, so the server holds a machine-wide lock.
/// </summary>
public sealed class FtpServerFixture : IDisposable
{
    public static readonly (string User, string Password)[] Accounts =
    {
        ("ftp_user", "<FTP_PASSWORD>"),
        ("reporter_linux", "<FTP_PASSWORD_LINUX>"),
        ("reporter", "<FTP_PASSWORD_WINDOWS>"),
    };

    private readonly FileStream _lock;
    private readonly Process _server;
    public string Root { get; } = Directory.CreateTempSubdirectory("ftp-root-").FullName;

    public FtpServerFixture()
    {
        _lock = HoldLock();
        var script = "from pyftpdlib.authorizers import DummyAuthorizer\n" +
                     "from pyftpdlib.handlers import FTPHandler\nfrom pyftpdlib.servers import FTPServer\n" +
                     "a = DummyAuthorizer()\n";
        foreach (var (user, password) in Accounts)
        {
            Directory.CreateDirectory(Home(user));
            script += $"a.add_user('{user}', '{password}', r'{Home(user)}', perm='elradfmwMT')\n";
        }
        script += "h = FTPHandler\nh.authorizer = a\nFTPServer(('127.0.0.1', 21), h).serve_forever()\n";
        _server = Process.Start(new ProcessStartInfo("/usr/bin/python3", new[] { "-c", script })
            { RedirectStandardError = true, RedirectStandardOutput = true })!;
        _server.ErrorDataReceived += (_, _) => { };
        _server.BeginErrorReadLine();
        for (var i = 0; i < 100; i++)
        {
            try { using var c = new TcpClient("127.0.0.1", 21); return; }
            catch (SocketException) { Thread.Sleep(100); }
        }
        throw new InvalidOperationException("FTP server did not start");
    }

    public string Home(string user) => Path.Combine(Root, user);

    public string[] Uploaded(string user) =>
        Directory.GetFiles(Home(user), "*", SearchOption.AllDirectories);

    /// <summary>The lock a server holds while it runs; a test that needs no server up may hold it too.</summary>
    public static FileStream HoldLock()
    {
        var path = Path.Combine(Path.GetTempPath(), "welletec-ftp-tests.lock");
        for (var i = 0; ; i++)
        {
            try { return new FileStream(path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None); }
            catch (IOException) when (i < 1200) { Thread.Sleep(250); }
        }
    }

    public void Dispose()
    {
        _server.Kill(true);
        _server.WaitForExit();
        Directory.Delete(Root, true);
        _lock.Dispose();
    }
}
