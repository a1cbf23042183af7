using Azure.Storage.Files.Shares;
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;

namespace Tests
{
    /// <summary>
    /// Starts the Azure Files stand-in of stubs/ on a free port with a fresh folder, and creates the share.
    /// </summary>
    public class StandInFixture : IDisposable
    {
        public const string ShareName = "attachments";
        public readonly string Folder = Path.Combine(Path.GetTempPath(), "attachments-" + Guid.NewGuid());
        public readonly string ConnectionString;
        private readonly Process StandIn;

        public StandInFixture()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();

            string standIn = Path.Combine(AppContext.BaseDirectory, "../../../../stubs/azure_files.py");
            StandIn = Process.Start("python3", new[] { standIn, port.ToString(), Folder });
            ConnectionString = $"DefaultEndpointsProtocol=http;AccountName=devstoreaccount1;AccountKey=c3R1Yg==;FileEndpoint=http://127.0.0.1:{port}/devstoreaccount1";
            // The client's own retries wait for the stand-in to listen.
            new ShareClient(ConnectionString, ShareName).Create();
        }

        public void Dispose()
        {
            StandIn.Kill();
            StandIn.WaitForExit();
            Directory.Delete(Folder, true);
        }
    }
}
