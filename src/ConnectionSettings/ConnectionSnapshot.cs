/*
 * Records the server directory, connect mode and transfer type of an FTPConnection when it is
 * constructed. ApplyTo later writes those fixed values onto an ExFTPConnection.
 */
using EnterpriseDT.Net.Ftp;

namespace ConnectionSettings
{
    class ConnectionSnapshot
    {
        private string serverDirectory;
        private FTPConnectMode connectMode;
        private FTPTransferType transferType;

        internal ConnectionSnapshot(FTPConnection connection)
        {
            serverDirectory = connection.ServerDirectory;
            connectMode = connection.ConnectMode;
            transferType = connection.TransferType;
        }

        public string ServerDirectory
        {
            get { return serverDirectory; }
        }

        public FTPConnectMode ConnectMode
        {
            get { return connectMode; }
        }

        public FTPTransferType TransferType
        {
            get { return transferType; }
        }

        public void ApplyTo(ExFTPConnection connection)
        {
            // A null captured directory is skipped so it never clears the target's directory. Each
            // setter runs only when the target's value differs from the snapshot.
            if (ServerDirectory != null && connection.ServerDirectory != ServerDirectory)
            {
                connection.ServerDirectory = ServerDirectory;
            }
            if (connection.ConnectMode != ConnectMode)
            {
                connection.ConnectMode = ConnectMode;
            }
            if (connection.TransferType != TransferType)
            {
                connection.TransferType = TransferType;
            }
        }
    }
}
