using System;
using System.ComponentModel;
using System.Text;
using EnterpriseDT.Net.Ftp.Ssh;
using EnterpriseDT.Net.Ssh;

namespace EnterpriseDT.Net.Ftp
{
    /// <summary>
    /// The connection component for the secure protocols: beside FTP and HTTP it transfers files
    /// over SFTP and SCP (SSH), and it sends admin commands to an SFTP server.
    /// </summary>
    public partial class SecureFTPConnection : ExFTPConnection
    {
        /// <summary>The default port of SSH (SFTP and SCP).</summary>
        private const int SSH_PORT = 22;

        /// <summary>The client of Protocol SFTP.</summary>
        private SSHFTPClient sftpClient;

        /// <summary>The client of Protocol SCP.</summary>
        private SSHSCPClient scpClient;

        public SecureFTPConnection() : base(new FtpsClient())
        {
            sftpClient = new SSHFTPClient();
            scpClient = new SSHSCPClient();
            scpClient.KnownHosts = sftpClient.KnownHosts;
            foreach (SSHSCPClient client in SshClients)
            {
                client.LogTag = logTag;
                client.CommandSent += new FTPMessageHandler(ftpClient_CommandSent);
                client.ReplyReceived += new FTPMessageHandler(ftpClient_ReplyReceived);
                client.BytesTransferred += new BytesTransferredHandler(ftpClient_BytesTransferred);
                client.ValidatingServer += new ServerValidationHandler(OnClientValidatingServer);
            }
        }

        /// <summary>Designer-induced constructor: the connection is added to the container.</summary>
        public SecureFTPConnection(IContainer container) : this()
        {
            container.Add(this);
        }

        private SSHSCPClient[] SshClients { get { return new SSHSCPClient[] { sftpClient, scpClient }; } }

        private bool IsSsh { get { return ftpType == FileTransferProtocol.SFTP || ftpType == FileTransferProtocol.SCP; } }

        /// <summary>Raised when an SSH server presents its host key; set IsValid to accept it.</summary>
        public event ServerValidationHandler ValidatingServer;

        #region Protocol and the settings every client gets

        /// <summary>
        /// File transfer protocol to use: FTP, HTTP, SFTP or SCP. The port follows the protocol
        /// while it is the old protocol's default (21, 80, 22).
        /// </summary>
        [DefaultValue(FileTransferProtocol.FTP), Category("Connection"), PropertyOrder(0),
        Description("File transfer protocol to use.")]
        public override FileTransferProtocol Protocol
        {
            get { return base.Protocol; }
            set
            {
                CheckConnection(false);
                bool changed = ftpType != value;
                bool wasSsh = IsSsh;
                bool portIsDefault = ServerPort == DefaultPort(ftpType);
                switch (value)
                {
                    case FileTransferProtocol.SFTP:
                    case FileTransferProtocol.SCP:
                        ActiveClient = value == FileTransferProtocol.SFTP ? (IFileTransferClient)sftpClient : scpClient;
                        ftpType = value;
                        break;
                    case FileTransferProtocol.FTPSExplicit:
                    case FileTransferProtocol.FTPSImplicit:
                        SetFtpsProtocol(value);
                        break;
                    default:
                        if (wasSsh && (value == FileTransferProtocol.FTP || value == FileTransferProtocol.HTTP))
                        {
                            // The base class knows only FTP and HTTP as the protocol left behind.
                            ActiveClient = value == FileTransferProtocol.HTTP ? (IFileTransferClient)httpClient : ftpClient;
                            ftpType = value;
                        }
                        base.Protocol = value;
                        break;
                }
                if (changed && portIsDefault)
                    ServerPort = DefaultPort(value);
                if (changed && (wasSsh || IsSsh))
                    OnPropertyChanged("Protocol");
            }
        }

        private static int DefaultPort(FileTransferProtocol protocol)
        {
            switch (protocol)
            {
                case FileTransferProtocol.HTTP: return 80;
                case FileTransferProtocol.SFTP:
                case FileTransferProtocol.SCP: return SSH_PORT;
                case FileTransferProtocol.FTPSImplicit: return 990;
                default: return FTPClient.CONTROL_PORT;
            }
        }

        /// <summary>
        /// Sets a value on the SSH clients and then through the base class on the others; the
        /// change is announced once, also when an SSH client is the active one.
        /// </summary>
        private void SetOnAll(string name, bool changed, Action<SSHSCPClient> setSsh, Action setBase)
        {
            bool ssh = IsSsh;
            foreach (SSHSCPClient client in SshClients)
                setSsh(client);
            setBase();
            if (ssh && changed)
                OnPropertyChanged(name);
        }

        /// <summary>The domain-name or IP address of the server (given to every client).</summary>
        [Category("Connection"), DefaultValue(null), Description("The domain-name or IP address of the server.")]
        public override string ServerAddress
        {
            get { return base.ServerAddress; }
            set { SetOnAll("ServerAddress", ServerAddress != value, c => c.RemoteHost = value, () => base.ServerAddress = value); }
        }

        /// <summary>Port on the server to which to connect (given to every client).</summary>
        [DefaultValue(FTPClient.CONTROL_PORT), Category("Connection"), Description("Port on the server to which to connect.")]
        public override int ServerPort
        {
            get { return base.ServerPort; }
            set { SetOnAll("ServerPort", ServerPort != value, c => c.ControlPort = value, () => base.ServerPort = value); }
        }

        /// <summary>User-name of account on the server (given to every client).</summary>
        [DefaultValue(null), Category("Connection"), Description("User-name of account on the server."), PropertyOrder(3)]
        public override string UserName
        {
            get { return base.UserName; }
            set { SetOnAll("UserName", false, c => c.UserName = value, () => base.UserName = value); }
        }

        /// <summary>Password of account on the server (given to every client).</summary>
        [DefaultValue(null), Category("Connection"), Editor(typeof(PasswordEditor), typeof(System.Drawing.Design.UITypeEditor)),
        TypeConverter(typeof(PasswordConverter)), PasswordPropertyText(true),
        Description("Password of account on the server."), PropertyOrder(4)]
        public override string Password
        {
            get { return base.Password; }
            set { SetOnAll("Password", false, c => c.Password = value, () => base.Password = value); }
        }

        /// <summary>TCP timeout (in milliseconds) on the underlying sockets (given to every client).</summary>
        [Category("Transfer"), DefaultValue(120000), Description("TCP timeout (in milliseconds) on the underlying sockets (0 means none).")]
        public override int Timeout
        {
            get { return base.Timeout; }
            set { SetOnAll("Timeout", Timeout != value, c => c.Timeout = value, () => base.Timeout = value); }
        }

        /// <summary>The size of the buffers used in reading and writing data (given to every client).</summary>
        [Category("Transfer"), DefaultValue(32700), Description("The size of the application buffers used in reading and writing data.")]
        public override int TransferBufferSize
        {
            get { return base.TransferBufferSize; }
            set { SetOnAll("TransferBufferSize", TransferBufferSize != value, c => c.TransferBufferSize = value, () => base.TransferBufferSize = value); }
        }

        /// <summary>Whether streams are closed after a transfer (given to every client).</summary>
        [Category("Transfer"), DefaultValue(true), Description("Controls whether or not streams are closed after a transfer has completed.")]
        public override bool CloseStreamsAfterTransfer
        {
            get { return base.CloseStreamsAfterTransfer; }
            set { SetOnAll("CloseStreamsAfterTransfer", CloseStreamsAfterTransfer != value, c => c.CloseStreamsAfterTransfer = value, () => base.CloseStreamsAfterTransfer = value); }
        }

        /// <summary>The frequency of transfer notifications in bytes (given to every client).</summary>
        [Category("Transfer"), DefaultValue(4096L), Description("The frequency of transfer notifications in bytes.")]
        public override long TransferNotifyInterval
        {
            get { return base.TransferNotifyInterval; }
            set { SetOnAll("TransferNotifyInterval", TransferNotifyInterval != value, c => c.TransferNotifyInterval = value, () => base.TransferNotifyInterval = value); }
        }

        /// <summary>Whether BytesTransferred is raised during listings (given to every client).</summary>
        [Category("Transfer"), DefaultValue(false), Description("Controls if BytesTransferred is triggered during directory listings.")]
        public override bool TransferNotifyListings
        {
            get { return base.TransferNotifyListings; }
            set { SetOnAll("TransferNotifyListings", TransferNotifyListings != value, c => c.TransferNotifyListings = value, () => base.TransferNotifyListings = value); }
        }

        /// <summary>Whether a file is deleted when its transfer fails (given to every client).</summary>
        [DefaultValue(true), Category("Transfer"), Description("Controls whether or not a file is deleted when a failure occurs while it is transferred.")]
        public override bool DeleteOnFailure
        {
            get { return base.DeleteOnFailure; }
            set { SetOnAll("DeleteOnFailure", DeleteOnFailure != value, c => c.DeleteOnFailure = value, () => base.DeleteOnFailure = value); }
        }

        #endregion

        #region SSH settings

        /// <summary>How the client proves its identity to an SSH server.</summary>
        [Category("SSH"), DefaultValue(AuthenticationType.Password), Description("Authentication method used with SSH servers.")]
        public AuthenticationType AuthenticationMethod
        {
            get { return sftpClient.AuthenticationMethod; }
            set { SetSsh("AuthenticationMethod", AuthenticationMethod != value, c => c.AuthenticationMethod = value); }
        }

        /// <summary>Path of the private key file used to authenticate with an SSH server.</summary>
        [Category("SSH"), DefaultValue(null), Description("Path of the private key file used to authenticate the client.")]
        public string ClientPrivateKeyFile
        {
            get { return sftpClient.ClientPrivateKeyFile; }
            set { SetSsh("ClientPrivateKeyFile", ClientPrivateKeyFile != value, c => c.ClientPrivateKeyFile = value); }
        }

        /// <summary>Passphrase of the private key file (null if it has none).</summary>
        [Category("SSH"), DefaultValue(null), PasswordPropertyText(true), Description("Passphrase of the private key file.")]
        public string ClientPrivateKeyPassphrase
        {
            get { return sftpClient.ClientPrivateKeyPassphrase; }
            set { SetSsh("ClientPrivateKeyPassphrase", ClientPrivateKeyPassphrase != value, c => c.ClientPrivateKeyPassphrase = value); }
        }

        /// <summary>How the server is validated: not at all, against KnownHosts, or by ValidatingServer.</summary>
        [Category("Security"), DefaultValue(SecureFTPServerValidationType.None), Description("Controls the way in which remote servers are validated.")]
        public SecureFTPServerValidationType ServerValidation
        {
            get { return sftpClient.ServerValidation; }
            set { SetSsh("ServerValidation", ServerValidation != value, c => c.ServerValidation = value); }
        }

        /// <summary>The known SSH hosts and their keys, for automatic server validation.</summary>
        [Category("SSH"), Browsable(false)]
        public KnownHostsManager KnownHosts
        {
            get { return sftpClient.KnownHosts; }
            set { foreach (SSHSCPClient c in SshClients) c.KnownHosts = value; }
        }

        /// <summary>Changes of behaviour for servers that need them.</summary>
        [Category("Security"), DefaultValue(SecureFTPCompatibilityFlags.Standard), Description("Compatibility settings for specific servers.")]
        public SecureFTPCompatibilityFlags ServerCompatibility
        {
            get { return sftpClient.ServerCompatibility; }
            set { SetSsh("ServerCompatibility", ServerCompatibility != value, c => c.ServerCompatibility = value); }
        }

        private void SetSsh(string name, bool changed, Action<SSHSCPClient> set)
        {
            CheckConnection(false);
            foreach (SSHSCPClient client in SshClients)
                set(client);
            if (changed)
                OnPropertyChanged(name);
        }

        /// <summary>A copy also takes the SSH settings, which the XML doesn't carry (pooled connections are copies).</summary>
        public override void CopyProperties(ExFTPConnection source)
        {
            base.CopyProperties(source);
            SecureFTPConnection s = source as SecureFTPConnection;
            if (s == null)
                return;
            AuthenticationMethod = s.AuthenticationMethod;
            ClientPrivateKeyFile = s.ClientPrivateKeyFile;
            ClientPrivateKeyPassphrase = s.ClientPrivateKeyPassphrase;
            ServerValidation = s.ServerValidation;
            KnownHosts = s.KnownHosts;
            ServerCompatibility = s.ServerCompatibility;
            CopySslProperties(s);
        }

        #endregion

        #region Login and server validation

        /// <summary>SSH logs in while connecting: only the events are raised here.</summary>
        protected override bool PerformAutoLogin()
        {
            if (!IsSsh)
                return base.PerformAutoLogin();
            OnLoggingIn(UserName, Password, false);
            OnLoggedIn(UserName, Password, true);
            return true;
        }

        private void OnClientValidatingServer(object sender, ServerValidationEventArgs e)
        {
            RaiseValidatingServer(e);
        }

        /// <summary>Raises ValidatingServer (for this connection's clients and its pooled connections).</summary>
        internal void RaiseValidatingServer(ServerValidationEventArgs e)
        {
            if (areEventsEnabled && ValidatingServer != null)
                InvokeEventHandler(ValidatingServer, this, e);
        }

        #endregion

        #region Admin commands

        /// <summary>
        /// Sends an admin command to an SFTP server and returns its reply text. The command line is
        /// the name and the arguments joined by single spaces (null arguments are left out);
        /// arguments with spaces must come quoted.
        /// </summary>
        /// <param name="command">The command's name</param>
        /// <param name="arguments">Its arguments</param>
        /// <returns>The server's reply</returns>
        [MethodIdentifier(MethodIdentifier.InvokeAdminCommand, typeof(string), typeof(string[]))]
        public virtual string InvokeAdminCommand(string command, params string[] arguments)
        {
            lock (clientLock)
            {
                CheckConnection(true);
                if (ftpType != FileTransferProtocol.SFTP)
                    throw new FTPException("Admin commands are only supported over SFTP");
                StringBuilder line = new StringBuilder(command);
                if (arguments != null)
                    foreach (string argument in arguments)
                        if (argument != null)
                            line.Append(' ').Append(argument);
                return sftpClient.GetRealPath(line.ToString());
            }
        }

        /// <summary>Begins an asynchronous task that sends an admin command (see InvokeAdminCommand).</summary>
        public virtual IAsyncResult BeginInvokeAdminCommand(string command, string[] arguments, AsyncCallback callback, object state)
        {
            return BeginTask(MethodIdentifier.InvokeAdminCommand, false, callback, state, command, arguments);
        }

        /// <summary>Waits for an admin command begun by BeginInvokeAdminCommand and returns the server's reply.</summary>
        public virtual string EndInvokeAdminCommand(IAsyncResult asyncResult)
        {
            CheckAsyncResult(asyncResult, MethodIdentifier.InvokeAdminCommand);
            return (string)((FTPTask)asyncResult).GetResult();
        }

        #endregion
    }
}
