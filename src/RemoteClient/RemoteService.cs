using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using EnterpriseDT.Net.ObroVo;
using EnterpriseDT.Util.Debug;
using EnterpriseDT.Util.Json;

namespace RemoteClient
{
    /// <summary>
    /// The running program's end of <see cref="RemoteServiceClient"/>: listens on 127.0.0.1 on
    /// a free port, written to remote.port in the local application-data folder, and passes each
    /// request's files on. A request is one line of JSON {"files": [...], "shareType": name or
    /// null}; the reply is one line, "OK" or the error.
    /// </summary>
    public class RemoteService : IDisposable
    {
        internal const string Ok = "OK";

        private Logger log = Logger.GetLogger("RemoteService");
        private TcpListener listener;
        private Action<List<string>, ShareType?> storeFiles;

        public static string PortFilePath
        {
            get { return Path.Combine(MainApplication.LocalAppDataRoot, "remote.port"); }
        }

        /// <summary>
        /// Starts listening; storeFiles is called on a pool thread for every request.
        /// </summary>
        public RemoteService(Action<List<string>, ShareType?> storeFiles)
        {
            this.storeFiles = storeFiles;
            listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            Directory.CreateDirectory(Path.GetDirectoryName(PortFilePath));
            File.WriteAllText(PortFilePath, ((IPEndPoint)listener.LocalEndpoint).Port.ToString());
            listener.BeginAcceptTcpClient(OnAccept, null);
        }

        private void OnAccept(IAsyncResult res)
        {
            TcpClient client;
            try
            {
                client = listener.EndAcceptTcpClient(res);
                listener.BeginAcceptTcpClient(OnAccept, null);
            }
            catch (ObjectDisposedException)
            {
                return;
            }
            catch (SocketException ex)
            {
                log.Error(ex);
                return;
            }
            ThreadPool.QueueUserWorkItem(delegate { Serve(client); });
        }

        private void Serve(TcpClient client)
        {
            using (client)
            {
                NetworkStream stream = client.GetStream();
                StreamWriter writer = new StreamWriter(stream, new UTF8Encoding(false));
                string reply = Ok;
                try
                {
                    client.ReceiveTimeout = 10000;
                    JsonObject request = (JsonObject)JsonSerializer.DeserializeObject(new StreamReader(stream, Encoding.UTF8).ReadLine(), true);
                    List<string> files = new List<string>();
                    foreach (object file in (JsonArray)request["files"])
                    {
                        files.Add((string)file);
                    }
                    string shareType = (string)request["shareType"];
                    log.Info("Remote request for {0} file(s)", files.Count);
                    storeFiles(files, shareType == null ? (ShareType?)null : (ShareType)Enum.Parse(typeof(ShareType), shareType));
                }
                catch (Exception ex)
                {
                    log.Error("Remote request failed", ex);
                    reply = ex.Message.Replace('\n', ' ');
                }
                try
                {
                    writer.WriteLine(reply);
                    writer.Flush();
                }
                catch (IOException ex)
                {
                    log.Error(ex);
                }
            }
        }

        /// <summary>
        /// Stops listening and removes the port file.
        /// </summary>
        public void Dispose()
        {
            listener.Stop();
            try
            {
                File.Delete(PortFilePath);
            }
            catch (IOException)
            {
            }
        }
    }
}
