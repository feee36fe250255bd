/*
 * Sets up a per-test environment: the constructor copies the bundled server data tree into a fresh
 * temp work folder, writes or deletes its version.txt, and starts a SyncServer on a port found
 * free on loopback. Tests call Open for a Client that talks to that server and keeps its cache
 * under the work folder. ConfigFile writes a client XML file listing servers, and Register submits
 * the bundled J1 job files. Dispose stops the server and then deletes the work folder.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using TalleRia.InterActive.DataSync;
using TalleRia.Interop.SmIa;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// A stand-in sync server on a copy of the example's server data, on a free localhost port, and a
/// work folder for caches; all removed on Dispose.
/// </summary>
public sealed class Setup : IDisposable
{
    public static readonly SInputChannel Channel = new SInputChannel { type = InputChannelId.ID_MICROPHONE, bw = Bandwidth.BW_16KHZ, res = Resolution.RES_16BIT };
    public static readonly string Jobs = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data", "jobs");

    public readonly string Work = Path.Combine(Path.GetTempPath(), "datasync-test-" + Guid.NewGuid().ToString("N"));
    public readonly string ServerData;
    public readonly string Address;
    /// <summary>
    /// Takes a port that was free when probed; this class starts no server on it.
    /// </summary>
    public readonly string DeadAddress = "localhost:" + FreePort();
    public readonly TalleRia.InterActive.SyncServer.SyncServer Server;

    public Setup(string version = "3")
    {
        ServerData = Path.Combine(Work, "serverdata");
        Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data", "serverdata"), ServerData);
        // A null version deletes version.txt instead of writing it. The copy above must run first
        // so the file exists to overwrite or delete.
        if (version == null)
            File.Delete(Path.Combine(ServerData, "version.txt"));
        else
            File.WriteAllText(Path.Combine(ServerData, "version.txt"), version);

        int port = FreePort();
        Address = "localhost:" + port;
        Server = new TalleRia.InterActive.SyncServer.SyncServer(ServerData);
        Server.Start(port);
    }

    public string Cache { get { return Path.Combine(Work, "cache"); } }

    public Client Open()
    {
        Client client = new Client();
        client.OpenForCache(new[] { Address }, Cache, "DSN=cache");
        return client;
    }

    public string ConfigFile(params string[] addresses)
    {
        string file = Path.Combine(Work, "client.xml");
        string servers = "";
        foreach (string address in addresses)
            servers += string.Format("<Server name=\"{0}\" port=\"{1}\" />", address.Split(':')[0], address.Split(':')[1]);
        File.WriteAllText(file, "<Configuration><Servers>" + servers + "</Servers></Configuration>");
        return file;
    }

    public void Register(Client client, string jobId)
    {
        client.RegisterAdaptationData(jobId, Path.Combine(Jobs, "J1.smx"), Path.Combine(Jobs, "J1.wav"), Path.Combine(Jobs, "J1.txt"));
    }

    public void Dispose()
    {
        // The server is stopped first because it was started on ServerData, which lives inside
        // Work.
        Server.Dispose();
        Directory.Delete(Work, true);
    }

    private static int FreePort()
    {
        // Port 0 lets the OS pick a free port; the listener stops at once, so the port may be
        // taken again before it is used.
        TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    private static void Copy(string from, string to)
    {
        Directory.CreateDirectory(to);
        foreach (string file in Directory.GetFiles(from))
            File.Copy(file, Path.Combine(to, Path.GetFileName(file)));
        // Subfolders are copied recursively, depth-first, into the matching path under the target.
        foreach (string folder in Directory.GetDirectories(from))
            Copy(folder, Path.Combine(to, Path.GetFileName(folder)));
    }
}
