using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using EnterpriseDT.Net.ObroVo;
using EnterpriseDT.Util.Json;

namespace RemoteClient
{
    /// <summary>
    /// Hands files to the running ObroVo through the <see cref="RemoteService"/> it listens
    /// with on 127.0.0.1. Fails when no instance runs.
    /// </summary>
    public class RemoteServiceClient : IDisposable
    {
        private TcpClient client;

        public RemoteServiceClient()
        {
            int port = int.Parse(File.ReadAllText(RemoteService.PortFilePath).Trim());
            client = new TcpClient();
            client.Connect(IPAddress.Loopback, port);
            client.ReceiveTimeout = client.SendTimeout = 10000;
        }

        /// <summary>
        /// Asks the running instance to store the files, shared as given (null: let it ask).
        /// </summary>
        public void StoreFile(List<string> files, ShareType? shareType)
        {
            JsonObject request = new JsonObject();
            request["files"] = files.ConvertAll(Path.GetFullPath);
            request["shareType"] = shareType.HasValue ? shareType.Value.ToString() : null;
            NetworkStream stream = client.GetStream();
            StreamWriter writer = new StreamWriter(stream, new UTF8Encoding(false));
            writer.WriteLine(JsonSerializer.SerializeObject(request));
            writer.Flush();
            string reply = new StreamReader(stream, Encoding.UTF8).ReadLine();
            if (reply != RemoteService.Ok)
            {
                throw new IOException("The running ObroVo refused the files: " + (reply ?? "no reply"));
            }
        }

        public void Dispose()
        {
            client.Close();
        }
    }
}
