using System;
using System.IO;
using System.Text;
using System.Threading;
using System.Collections;
using System.Collections.Generic;
using EnterpriseDT.Net.Ftp;
using EnterpriseDT.Net.Ftp.Ssh;
using EnterpriseDT.Util.Debug;
using EnterpriseDT.Net.Ssh.Routrek.SSHCV2;
using Ftp.Files;
using StatRequests;
using VersionMessages;
using WriteRequests;
using SymlinkRequests;
using Sftp.Attributes;
using Sftp.Data;
using Sftp.Close;
using SftpPlumbing;
using Sftp.Checksum;
using Sftp.ExtendedAdmin;

namespace SftpSubsystem
{
	/// <summary>
	/// SFTP subsystem connection.
	/// </summary>
	internal class SftpSubsystem2 : SshChannel
	{
		/// <summary>
		/// Logger
		/// </summary>
		private static Logger log = Logger.GetLogger("SFTPSubsystem");

		/// <summary>
		/// Next request ID
		/// </summary>
		private int nextRequestId;

		/// <summary>
		/// SFTP protocol version negotiated
		/// </summary>
		private int serverVersion;

		/// <summary>
		/// SFTP message queues
		/// </summary>
		private ISshChannelListener messageQueue;

		/// <summary>
		/// String encoding type
		/// </summary>
		private Encoding textEncoding;

		/// <summary>List of currently open file handles</summary>
		private ArrayList openHandles;

		/// <summary>
		/// Message handler
		/// </summary>
		private FTPMessageHandler messageHandler;

		/// <summary>Adds a message handler</summary>
		public void AddMessageHandler(FTPMessageHandler handler)
		{
			// Lock-free add: Delegate.Combine builds a new delegate, and CompareExchange installs
			// it only if no other thread changed the field in between. Otherwise the loop retries
			// with the value that thread stored.
			FTPMessageHandler current = this.messageHandler;
			FTPMessageHandler previous;
			do
			{
				previous = current;
				FTPMessageHandler combined = (FTPMessageHandler)Delegate.Combine(previous, handler);
				current = Interlocked.CompareExchange(ref this.messageHandler, combined, previous);
			} while (current != previous);
		}

		/// <summary>Removes a message handler</summary>
		public void RemoveMessageHandler(FTPMessageHandler handler)
		{
			// Lock-free removal, the mirror of AddMessageHandler. The loop retries until no other thread
			// has swapped the handler between the read and the exchange.
			FTPMessageHandler current = this.messageHandler;
			FTPMessageHandler previous;
			do
			{
				previous = current;
				FTPMessageHandler reduced = (FTPMessageHandler)Delegate.Remove(previous, handler);
				current = Interlocked.CompareExchange(ref this.messageHandler, reduced, previous);
			} while (current != previous);
		}

		/// <summary>
		/// Constructor.
		/// </summary>
		/// 
		/// <param name="connection">SSH connection to use.</param>
		/// <param name="timeout">The timeout period for communication with the SFTP subsystem in seconds.</param>
		public SftpSubsystem2(ChannelOpenArgs connection, int timeout)
			: base(connection, EnterpriseDT.Net.Ssh.Routrek.SSHCV2.ChannelType.SFTP, timeout)
		{
			this.nextRequestId = 1;
			this.textEncoding = Encoding.UTF8;
			this.openHandles = new ArrayList();
		}

		/// <summary>Encoding type for file names/paths</summary>
		internal Encoding GetTextEncoding()
		{
			// Below protocol version 4 the configured encoding is used for names and paths. From
			// version 4 up, this method always returns UTF-8 and ignores SetTextEncoding. Because
			// serverVersion stays 0 until Initialize succeeds, the configured encoding applies
			// before negotiation.
			if (this.serverVersion < 4)
			{
				return textEncoding;
			}
			return Encoding.UTF8;
		}

		/// <summary>
		/// Encoding type for file names/paths
		/// </summary>
		internal void SetTextEncoding(Encoding enc)
		{
			this.textEncoding = enc;
		}

		/// <summary>
		/// SFTP message queues
		/// </summary>
		internal void SetMessageQueue(ISshChannelListener queue)
		{
			this.messageQueue = queue;
		}

		/// <summary>
		/// Generates a new request ID
		/// </summary>
		internal int NextRequestId()
		{
			// Locking on this serializes id generation among threads that issue requests on the
			// same subsystem.
			lock (this)
			{
				// Wraps before the increment can overflow. After int.MaxValue - 1 is returned, the
				// next call resets to 0 and returns 0, so int.MaxValue itself is never handed out.
				// The counter starts at 1, so 0 appears only after a wrap.
				if (this.nextRequestId == int.MaxValue)
				{
					this.nextRequestId = 0;
				}
				return this.nextRequestId++;
			}
		}

		/// <summary>
		/// Called once the SSH channel has been opened. Negotiates the
		/// SFTP protocol version with the server.
		/// </summary>
		internal void Initialize()
		{
			log.Debug("Initialize(): client version: {0}", new object[]
			{
				3
			});
			// The client always proposes version 3. The version the server reports back is stored
			// and later drives GetTextEncoding.
			InitMessages.InitRequest initRequest = new InitMessages.InitRequest(3);
			this.SendMessage(initRequest);
			// The reply is looked up by the init request's own id, as for every other request.
			SFTPMessage reply = this.messageQueue.WaitForReply(initRequest.GetRequestId());
			reply.Log("Reply ");
			this.CheckReply(reply);
			// An exact type match is used, so a subclass of VersionMessage would fall into the
			// failure branch.
			if (reply.GetType().Equals(typeof(VersionMessage)))
			{
				this.serverVersion = ((VersionMessage)reply).Version;
				log.Debug("Server SFTP version: {0}", new object[]
				{
					this.serverVersion
				});
			}
			else
			{
				string text = "SFTP subsystem failed to initialize";
				log.Error(text);
				// Listeners are notified before the exception is thrown, so the UI sees the
				// failure even if the caller swallows it.
				if (this.messageHandler != null)
				{
					this.messageHandler(this, new FTPMessageEventArgs("Error - unexpected response " + reply.Name));
				}
				throw new SFTPException(text);
			}
			log.Debug("SFTP subsystem started");
		}

		/// <summary>
		/// Closes the subsystem
		/// </summary>
		internal override void Close()
		{
			// The base channel is closed first, then the local reply queue, so any thread blocked
			// in WaitForReply is released after the transport is gone.
			base.Close();
			this.messageQueue.Close();
		}

		/// <summary>The subsystem has been closed on the server side use 
		/// only the local counterparts to finish.</summary>
		internal void CloseSession()
		{
			// The server has already ended the subsystem, so only the local channel and queue are
			// closed. No close request goes over the wire.
			this.channel.Close();
			this.messageQueue.Close();
		}

		/// <summary>
		/// Returns a list of files found in the directory set as
		/// the argument.
		/// </summary>
		internal int ListChildren(SftpFileEntry folder, ArrayList list)
		{
			// A folder entry without a tracked handle is opened lazily. A handle that was closed
			// through CloseFile is no longer tracked, so it is reopened here.
			if (!this.IsHandleValid(folder.GetHandle()))
			{
				this.OpenDirectoryHandle(folder);
				if (!this.IsHandleValid(folder.GetHandle()))
				{
					string text = "Failed to open directory: " + folder.GetFullPath();
					log.Error("ListChildren: " + text);
					throw new IOException(text);
				}
			}
			// Each call sends one READDIR and returns one batch. Callers loop until -1 comes back.
			int requestId = this.NextRequestId();
			SFTPMessage request = new SftpReadDirMessages.ReadDirMessage(requestId, folder.GetHandle());
			this.SendMessage(request);
			SFTPMessage reply = this.messageQueue.WaitForReply(requestId);
			reply.Log("Reply ");
			this.CheckReply(reply);
			int result = 0;
			if (reply.GetType().Equals(typeof(SftpNameMessages.NameMessage)))
			{
				SftpNameMessages.NameMessage nameMessage = (SftpNameMessages.NameMessage)reply;
				SftpFileEntry[] entries = nameMessage.GetEntries();
				for (int i = 0; i < entries.Length; i++)
				{
					// Child paths are built by appending "/" plus the entry name to the folder's
					// full path. A folder path ending in "/" would give a double slash, for
					// example "/home/" gives "/home//a.txt".
					SftpFileEntry folderItem = new SftpFileEntry(folder.GetFullPath() + "/" + entries[i].Name, entries[i].GetListingLine(), entries[i].GetAttributes(), this);
					list.Add(folderItem);
				}
				// The return value is the entry count the message reports, not the number of items
				// added to the list.
				result = nameMessage.Length;
			}
			else
			{
				if (reply.GetType().Equals(typeof(SshFxpStatus)))
				{
					SshFxpStatus status = (SshFxpStatus)reply;
					// Status code 1 is treated as end of listing and returned as -1. Any other
					// status throws. The handle stays open either way, and closing it is up to the
					// caller through CloseDirectory.
					if (status.GetErrorCode() != SshFxpStatus.SSH_FX_EOF)
					{
						log.Error("ListChildren: " + status.GetErrorMessage());
						throw new IOException(status.GetErrorMessage());
					}
					result = -1;
				}
				else
				{
					this.ThrowUnexpectedResponse(reply);
				}
			}
			return result;
		}

		/// <summary>
		/// Creates the given directory.
		/// </summary>
		/// 
		/// <param name="path">The path of the directory to create (in server FS).</param>
		/// 
		/// <exception cref="IOException">
		/// if a file with the given name already exists or if the directory
		/// could not be created.
		/// </exception>
		internal void MakeDirectory(string path)
		{
			// The path is resolved through REALPATH first. If resolution fails, GetAbsolutePath
			// returns the input unchanged, so the mkdir is still attempted with it.
			string text = this.GetAbsolutePath(path);
			log.Debug("Make directory: " + text);
			int requestId = this.NextRequestId();
			// An empty attribute set is sent, so the server's defaults decide the new directory's
			// permissions.
			MkdirMessages.MkdirRequest request = new MkdirMessages.MkdirRequest(requestId, text, new FileAttributes2(), this.GetTextEncoding());
			this.SendMessage(request);
			this.VerifyRequestOk(requestId);
		}

		/// <summary>
		/// Returns the absolute path of the current remote directory.
		/// </summary>
		/// <returns>Absolute path on the remote server (as determined by the server)</returns>
		internal string GetCurrentDirectory()
		{
			return this.GetAbsolutePath(".");
		}

		/// <summary>
		/// Returns the absolute remote path given the relative path specified.
		/// </summary>
		/// <param name="path">Relative or absolute path on remote server</param>
		/// <returns>Absolute path on the remote server (as determined by the server)</returns>
		internal string GetAbsolutePath(string path)
		{
			int requestId = this.NextRequestId();
			SFTPMessage request = new SftpRealPathMessages.RealPathMessage(requestId, path, this.GetTextEncoding());
			this.SendMessage(request);
			SFTPMessage reply = this.messageQueue.WaitForReply(requestId);
			reply.Log("Reply ");
			this.CheckReply(reply);
			string text = null;
			if (reply.GetType().Equals(typeof(SftpNameMessages.NameMessage)))
			{
				SftpFileEntry[] entries = ((SftpNameMessages.NameMessage)reply).GetEntries();
				// Any count other than exactly one, including zero, falls back to the unresolved
				// input with only a warning.
				if (entries.Length != 1)
				{
					string arg = "Server responded to SSH_FXP_REALPATH with too many files";
					log.Warn("GetAbsolutePath: " + arg);
					return path;
				}
				text = entries[0].GetFullPath();
			}
			else
			{
				// A status reply is not an error here. The unresolved path is returned and the
				// condition is logged only at debug level.
				if (reply.GetType().Equals(typeof(SshFxpStatus)))
				{
					SshFxpStatus status = (SshFxpStatus)reply;
					log.Debug("GetAbsolutePath({0}): {1}", new object[]
					{
						path,
						status.GetErrorMessage()
					});
					return path;
				}
				this.ThrowUnexpectedResponse(reply);
			}
			return text;
		}

		/// <summary>
		/// Closes a file on the server.
		/// </summary>
		/// 
		/// <param name="handle">File handle to the file.</param>
		/// 
		/// <exception cref="IOException">
		/// if the file handle is invalid or the associated file could
		/// not be closed for any reason.
		/// </exception>
		internal void CloseFile(byte[] handle)
		{
			// The handle is removed from the local set before the server confirms the close. If
			// the CLOSE then fails, the handle is already untracked locally.
			this.ValidateHandle(handle);
			this.openHandles.Remove(handle);
			int requestId = this.NextRequestId();
			CloseHandleRequest request = new CloseHandleRequest(requestId, handle);
			this.SendMessage(request);
			this.VerifyRequestOk(requestId);
		}

		/// <summary>
		/// Checks whether the given file handle is a legal (open) file handle
		/// or not.
		/// </summary>
		/// 
		/// <param name="handle">The file handle to check.</param>
		internal bool IsHandleValid(byte[] handle)
		{
			// ArrayList.Contains on byte[] compares references, not contents. Only the exact array
			// instance returned by GetHandleResponse counts as valid, and an equal copy does not.
			return this.openHandles.Contains(handle);
		}

		/// <summary>
		/// Checks whether the given file handle is a legal handle or not.
		/// </summary>
		/// 
		/// <param name="handle">The file handle to check.</param>
		/// 
		/// <exception cref="IOException">
		/// if <b>handle</b> is not a legal file handle.
		/// </exception>
		internal void ValidateHandle(byte[] handle)
		{
			if (!this.IsHandleValid(handle))
			{
				string text = "Invalid file handle!";
				log.Error(text);
				throw new IOException(text);
			}
		}

		/// <summary>
		/// Opens a directory on the SFTP server.
		/// </summary>
		/// 
		/// <param name="filename">Path of the directory to open.</param>
		/// 
		/// <exception cref="IOException">
		/// if the directory could not be opened or if another error
		/// occurred.
		/// </exception>
		internal SftpFileEntry OpenDirectory(string filename)
		{
			string text = this.GetAbsolutePath(filename);
			log.Debug("Opening directory " + text);
			int requestId = this.NextRequestId();
			SFTPMessage request = new SftpOpenDirMessages.OpenDirMessage(requestId, text, this.GetTextEncoding());
			this.SendMessage(request);
			// GetHandleResponse registers the new handle in openHandles before the stat below
			// runs. If the stat throws, the directory handle stays open and tracked.
			byte[] handle = this.GetHandleResponse(requestId);
			requestId = this.NextRequestId();
			request = new StatRequest(requestId, text, this.GetTextEncoding());
			this.SendMessage(request);
			SFTPMessage reply = this.messageQueue.WaitForReply(requestId);
			reply.Log("Reply ");
			this.CheckReply(reply);
			SftpFileEntry result = null;
			if (reply.GetType().Equals(typeof(AttributesResponse)))
			{
				result = new SftpFileEntry(text, ((AttributesResponse)reply).GetAttributes(), this);
				result.SetHandle(handle);
			}
			else
			{
				// A failed stat does not fail the open. The entry is built with only the directory
				// flag set, so its other attributes are absent.
				if (reply.GetType().Equals(typeof(SshFxpStatus)))
				{
					SshFxpStatus status = (SshFxpStatus)reply;
					log.Warn("OpenDirectory: " + status.GetErrorMessage());
					FileAttributes2 attributes = new FileAttributes2();
					attributes.SetIsDirectory(true);
					result = new SftpFileEntry(text, attributes, this);
					result.SetHandle(handle);
				}
				else
				{
					this.ThrowUnexpectedResponse(reply);
				}
			}
			return result;
		}

		/// <summary>
		/// Opens a directory on the SFTP server.
		/// </summary>
		/// 
		/// <param name="folder">Folder to open.</param>
		/// 
		/// <exception cref="IOException">
		/// if the folder could not be opened or if another error
		/// occurred.
		/// </exception>
		internal void OpenDirectoryHandle(SftpFileEntry folder)
		{
			log.Debug("Opening directory " + folder.GetFullPath());
			int requestId = this.NextRequestId();
			// Unlike OpenDirectory, the path is sent as stored in the entry without REALPATH
			// resolution, and no stat is done.
			SFTPMessage request = new SftpOpenDirMessages.OpenDirMessage(requestId, folder.GetFullPath(), this.GetTextEncoding());
			this.SendMessage(request);
			byte[] handle = this.GetHandleResponse(requestId);
			folder.SetHandle(handle);
		}

		/// <summary>
		/// Opens a file on the SFTP server for reading or writing.
		/// </summary>
		/// 
		/// <param name="filename">Filename of the file to open.</param>
		/// <param name="mode">The open file mode or 0.</param>
		/// <param name="attrs">A set of attributes to be set for the file or null.</param>
		/// 
		/// <exception cref="IOException">
		/// if the file could not be opened or if another I/O error occurred.
		/// </exception>
		internal SftpFileEntry OpenFile(string filename, int mode, FileAttributes2 attrs)
		{
			// A null attrs is replaced with an empty set, since the open message always carries an
			// attribute block.
			if (attrs == null)
			{
				attrs = new FileAttributes2();
			}
			int requestId = this.NextRequestId();
			SFTPMessage request = new SftpOpenMessages.OpenMessage(requestId, filename, mode, attrs, this.GetTextEncoding());
			this.SendMessage(request);
			byte[] handle = this.GetHandleResponse(requestId);
			// Attributes are left null here. The filename is kept as given by the caller, not
			// resolved.
			SftpFileEntry file = new SftpFileEntry(filename, (FileAttributes2)null, this);
			file.SetHandle(handle);
			return file;
		}

		/// <summary>
		/// Closes the given file item.
		/// </summary>
		/// <param name="file">The file item to close.</param>
		internal void CloseDirectory(SftpFileEntry file)
		{
			this.CloseFile(file.GetHandle());
		}

		/// <summary>
		/// Reads a block of data from the given file starting from the given
		/// offset into the supplied array.
		/// </summary>
		/// 
		/// <param name="handle">File handle obtained from OpenFile.</param>
		/// <param name="offset">Offset to read the file from.</param>
		/// <param name="buf">Byte array to read to.</param>
		/// <param name="pos">Starting position of buf to read to.</param>
		/// <param name="len">Number of bytes to read.</param>
		/// 
		/// <returns>
		/// Number of bytes read or -1 if EOF reached (no more
		/// bytes could be read).
		/// </returns>
		/// 
		/// <exception cref="IOException">
		/// if the file is not open for reading or if another error occurs.
		/// </exception>
		internal int ReadFile(byte[] handle, long offset, byte[] buf, int pos, int len)
		{
			this.ValidateHandle(handle);
			// The check allows pos + len to equal buf.Length exactly. It does not check for a
			// negative pos or len.
			if (buf.Length - pos < len)
			{
				string text = "Output array size is smaller than read length!";
				log.Error("ReadFile: " + text);
				throw new IOException(text);
			}
			// The synchronous read is just SendRead followed by ReceiveReadData. Callers that
			// pipeline reads use the two halves directly with their own ids.
			int reqid = this.SendRead(handle, offset, len);
			return this.ReceiveReadData(buf, pos, reqid);
		}

		/// <summary>
		/// Requests the contents of a file from the server.
		/// </summary>
		/// <returns>The request ID of the read request.</returns>
		internal int SendRead(byte[] handle, long offset, int len)
		{
			SftpReadMessages.ReadMessage request = this.CreateReadRequest(handle, offset, len);
			this.SendMessage(request);
			return request.GetRequestId();
		}

		/// <summary>
		/// Builds a read message.
		/// </summary>
		internal SftpReadMessages.ReadMessage CreateReadRequest(byte[] handle, long offset, int len)
		{
			// The id is taken when the message is built, not when it is sent. Messages batched for
			// SendRequests therefore carry ids in the order they were created.
			int requestId = this.NextRequestId();
			return new SftpReadMessages.ReadMessage(requestId, handle, offset, len);
		}

		/// <summary>
		/// Processed a read response.
		/// </summary>
		/// 
		/// <exception cref="IOException">
		/// if an SFTP error occurred.
		/// </exception>
		internal int ReceiveReadData(byte[] buf, int pos, int reqid)
		{
			SFTPMessage reply = this.messageQueue.WaitForReply(reqid);
			reply.Log("Reply ");
			this.CheckReply(reply);
			int result = -1;
			if (reply.GetType().Equals(typeof(DataResponse)))
			{
				byte[] data = ((DataResponse)reply).GetData();
				int length = ((DataResponse)reply).GetDataLength();
				// The data is copied without checking that it fits the caller's buffer after pos.
				// A reply longer than the requested length would overflow buf and throw. A reply
				// can also be shorter than requested.
				Buffer.BlockCopy(data, 0, buf, pos, length);
				result = length;
			}
			else
			{
				if (reply.GetType().Equals(typeof(SshFxpStatus)))
				{
					SshFxpStatus status = (SshFxpStatus)reply;
					// Status 1 is end of file and leaves the result at -1. Any other status
					// becomes an IOException.
					if (status.GetErrorCode() != SshFxpStatus.SSH_FX_EOF)
					{
						log.Error("ReadFile: " + status.GetErrorMessage());
						throw new IOException(status.GetErrorMessage());
					}
				}
				else
				{
					this.ThrowUnexpectedResponse(reply);
				}
			}
			return result;
		}

		/// <summary>
		/// Writes the given data to the specified file on the server.
		/// </summary>
		/// 
		/// <param name="handle">File handle obtained from OpenFile.</param>
		/// <param name="offset">Offset (in bytes) to write the data to.</param>
		/// <param name="buf">The buffer to write from.</param>
		/// <param name="pos">Starting position to write data from.</param>
		/// <param name="len">Length of data to write.</param>
		/// 
		/// <exception cref="IOException">
		/// if the given file is not open for writing or if another
		/// I/O error occurs.
		/// </exception>
		internal void WriteFile(byte[] handle, long offset, byte[] buf, int pos, int len)
		{
			string text;
			// The same reference-equality handle check as ValidateHandle is done inline, with its
			// own message.
			if (!this.openHandles.Contains(handle))
			{
				text = "The handle is not valid!";
				log.Error("WriteFile: " + text);
				throw new IOException(text);
			}
			if (buf.Length - pos < len)
			{
				text = "Incorrect data array size!";
				log.Error("WriteFile: " + text);
				throw new IOException(text);
			}
			int requestId = this.NextRequestId();
			WriteRequest request = new WriteRequest(requestId, handle, offset, buf, pos, len);
			this.SendMessage(request);
			// The write blocks until the status reply arrives, so there is only one write in
			// flight.
			this.VerifyRequestOk(requestId);
		}

		/// <summary>
		/// Asynchroniously writes the given data to the specified file on the server.
		/// </summary>
		/// 
		/// <param name="handle">File handle obtained from OpenFile.</param>
		/// <param name="offset">Offset (in bytes) to write the data to.</param>
		/// <param name="buf">The buffer to write from.</param>
		/// <param name="pos">Starting position to write data from.</param>
		/// <param name="len">Length of data to write.</param>
		/// 
		/// <exception cref="IOException">
		/// if the given file is not open for writing or if another
		/// I/O error occurs.
		/// </exception>
		internal int SendWriteRequest(byte[] handle, long offset, byte[] buf, int pos, int len)
		{
			// This uses the same checks as WriteFile, but returns the id without waiting. The
			// caller must later consume the status with IsStatusOk or VerifyRequestOk, or the
			// reply is left unread.
			string text;
			if (!this.openHandles.Contains(handle))
			{
				text = "The handle is not valid!";
				log.Error("WriteFile: " + text);
				throw new IOException(text);
			}
			if (buf.Length - pos < len)
			{
				text = "Incorrect data array size!";
				log.Error("WriteFile: " + text);
				throw new IOException(text);
			}
			int requestId = this.NextRequestId();
			WriteRequest request = new WriteRequest(requestId, handle, offset, buf, pos, len);
			this.SendMessage(request);
			return requestId;
		}

		/// <summary>
		/// Changes the owner of the file.
		/// </summary>
		/// 
		/// <exception cref="IOException">
		/// if the call failed.
		/// </exception>
		public void ChangeOwner(string file, int uid)
		{
			log.Debug(string.Concat(new object[]
			{
				"ChangeOwner(",
				file,
				",",
				uid,
				")"
			}));
			// Owner and group changes read the current attributes and write them back with one
			// field changed, which takes two round trips. The id is sent as its decimal string,
			// for example uid 1001 becomes "1001".
			FileAttributes2 attributes = this.GetAttributes(file);
			attributes.SetOwner(uid.ToString());
			this.SetPathAttributes(file, attributes);
		}

		/// <summary>
		/// Changes the group of the file.
		/// </summary>
		/// 
		/// <exception cref="IOException">
		/// if the call failed.
		/// </exception>
		public void ChangeGroup(string file, int gid)
		{
			log.Debug(string.Concat(new object[]
			{
				"ChangeGroup(",
				file,
				",",
				gid,
				")"
			}));
			FileAttributes2 attributes = this.GetAttributes(file);
			attributes.SetGroup(gid.ToString());
			this.SetPathAttributes(file, attributes);
		}

		/// <summary>
		/// Changes the permissions of the file.
		/// </summary>
		/// 
		/// <exception cref="IOException">
		/// if the call failed.
		/// </exception>
		public void ChangePermissions(string file, int permissions)
		{
			log.Debug(string.Concat(new object[]
			{
				"ChangePermissions(",
				file,
				",",
				permissions,
				")"
			}));
			// Unlike owner and group, the permission change starts from an empty attribute set, so
			// only the permissions are sent.
			FileAttributes2 attributes = new FileAttributes2();
			attributes.SetPermissions(permissions);
			this.SetPathAttributes(file, attributes);
		}

		/// <summary>
		/// Creates a symbolic link on the remote server.
		/// </summary>
		/// 
		/// <exception cref="IOException">
		/// if the call failed.
		/// </exception>
		public void CreateSymbolicLink(string targetpath, string linkpath)
		{
			int requestId = this.NextRequestId();
			// The argument order is passed through unchanged. Servers differ in how they interpret
			// the order of target and link in SYMLINK.
			SymlinkRequest request = new SymlinkRequest(requestId, targetpath, linkpath, this.GetTextEncoding());
			this.SendMessage(request);
			this.VerifyRequestOk(requestId);
		}

		/// <summary>
		/// Removes the given directory.
		/// </summary>
		/// 
		/// <exception cref="IOException">
		/// if the call failed.
		/// </exception>
		internal void RemoveDirectory(string path)
		{
			int requestId = this.NextRequestId();
			SftpRmDirMessages.RmDirMessage request = new SftpRmDirMessages.RmDirMessage(requestId, path, this.GetTextEncoding());
			this.SendMessage(request);
			this.VerifyRequestOk(requestId);
		}

		/// <summary>
		/// Removes the file.
		/// </summary>
		/// 
		/// <exception cref="IOException">
		/// if the call failed.
		/// </exception>
		internal void RemoveFile(string filename)
		{
			int requestId = this.NextRequestId();
			SftpRemoveMessages.RemoveMessage request = new SftpRemoveMessages.RemoveMessage(requestId, filename, this.GetTextEncoding());
			this.SendMessage(request);
			this.VerifyRequestOk(requestId);
		}

		/// <summary>
		/// Renames a distributed file system file.
		/// </summary>
		/// 
		/// <param name="fromfile">File/directory to rename.</param>
		/// <param name="tofile">New name of the file/directory.</param>
		internal void RenameFile(string fromfile, string tofile)
		{
			int requestId = this.NextRequestId();
			SftpRenameMessages.RenameMessage request = new SftpRenameMessages.RenameMessage(requestId, fromfile, tofile, this.GetTextEncoding());
			this.SendMessage(request);
			this.VerifyRequestOk(requestId);
		}

		/// <summary>
		/// Returns the checksum of the specified file segment.
		/// </summary>
		/// 
		/// <param name="filename">Filename of the file to open.</param>
		/// <param name="startpos">Offset to start calculation from.</param>
		/// <param name="bytes">Number of bytes of data to use to calculate th checksum (or -1)</param>
		/// <returns>Checksum</returns>
		internal uint GetCrc(string filename, long startpos, int bytes)
		{
			log.Debug(string.Concat(new object[]
			{
				"GetCrc(",
				filename,
				",",
				startpos,
				",",
				bytes,
				")"
			}));
			int requestId = this.NextRequestId();
			// No text encoding is passed, unlike the path-based requests. A bytes value of -1 asks
			// for the checksum from startpos to the end of the file.
			CrcRequest request = new CrcRequest(requestId, filename, startpos, bytes);
			this.SendMessage(request);
			SFTPMessage reply = this.messageQueue.WaitForReply(requestId);
			// Here the null check runs before logging, whereas several other methods call Log
			// first. The checksum is the first uint32 of the extended reply's data.
			this.CheckReply(reply);
			reply.Log("Reply ");
			if (reply.GetType().Equals(typeof(ExtendedMessages.ExtendedReply)))
			{
				return ((ExtendedMessages.ExtendedReply)reply).GetReader().ReadUInt32();
			}
			if (reply.GetType().Equals(typeof(SshFxpStatus)))
			{
				SshFxpStatus status = (SshFxpStatus)reply;
				string text = status.GetErrorMessage();
				log.Warn("Site: " + text);
				throw new SFTPException(text, status.GetErrorCode());
			}
			this.ThrowUnexpectedResponse(reply);
			// This is never reached, because ThrowUnexpectedResponse always throws. The return is
			// there only to satisfy the compiler.
			return 0u;
		}

		/// <summary>
		/// Send client identify.
		/// </summary>
		internal SoftwareIdentity SendIdentity(SoftwareIdentity identity)
		{
			log.Debug("Identity(" + identity.SoftwareName + ", " + identity.SoftwareVersion + ", " + identity.SoftwareEdition + ", " + identity.APIVersion + ", " + identity.InstanceID + ")");
			int requestId = this.NextRequestId();
			IdentityRequests.IdentityRequest request = new IdentityRequests.IdentityRequest(requestId, identity);
			this.SendMessage(request);
			SFTPMessage reply = this.messageQueue.WaitForReply(requestId);
			this.CheckReply(reply);
			reply.Log("Reply ");
			if (reply.GetType().Equals(typeof(ExtendedMessages.ExtendedReply)))
			{
				return new SoftwareIdentity(((ExtendedMessages.ExtendedReply)reply).GetReader());
			}
			if (reply.GetType().Equals(typeof(SshFxpStatus)))
			{
				SshFxpStatus status = (SshFxpStatus)reply;
				string text = status.GetErrorMessage();
				log.Warn("Site: " + text);
				throw new SFTPException(text, status.GetErrorCode());
			}
			this.ThrowUnexpectedResponse(reply);
			return null;
		}

		/// <summary>
		/// Send site specific command.
		/// </summary>
		internal string Site(string command)
		{
			log.Debug("Site(" + command + ")");
			int requestId = this.NextRequestId();
			SFTPMessage request = new SiteRequest(requestId, command);
			this.SendMessage(request);
			SFTPMessage reply = this.messageQueue.WaitForReply(requestId);
			this.CheckReply(reply);
			reply.Log("Reply ");
			string text = null;
			if (reply.GetType().Equals(typeof(ExtendedMessages.ExtendedReply)))
			{
				// The reply text is decoded with the same encoding used for paths, so it follows
				// the negotiated version.
				byte[] data = ((ExtendedMessages.ExtendedReply)reply).GetReader().ReadString();
				text = this.GetTextEncoding().GetString(data);
			}
			else
			{
				if (reply.GetType().Equals(typeof(SshFxpStatus)))
				{
					SshFxpStatus status = (SshFxpStatus)reply;
					string text2 = status.GetErrorMessage();
					log.Warn("Site: " + text2);
					throw new SFTPException(text2, status.GetErrorCode());
				}
				this.ThrowUnexpectedResponse(reply);
			}
			return text;
		}

		/// <summary>
		/// Get the attributes of a file.
		/// </summary>
		internal FileAttributes2 GetAttributes(string file)
		{
			log.Debug("GetAttributes(" + file + ")");
			int requestId = this.NextRequestId();
			SFTPMessage request = new StatRequest(requestId, file, this.GetTextEncoding());
			this.SendMessage(request);
			SFTPMessage reply = this.messageQueue.WaitForReply(requestId);
			reply.Log("Reply ");
			this.CheckReply(reply);
			FileAttributes2 result = null;
			if (reply.GetType().Equals(typeof(AttributesResponse)))
			{
				result = ((AttributesResponse)reply).GetAttributes();
			}
			else
			{
				if (reply.GetType().Equals(typeof(SshFxpStatus)))
				{
					SshFxpStatus status = (SshFxpStatus)reply;
					string text = status.GetErrorMessage() + " : " + file;
					log.Debug("GetAttributes: " + text);
					throw new SFTPException(text, status.GetErrorCode());
				}
				this.ThrowUnexpectedResponse(reply);
			}
			return result;
		}

		/// <summary>
		/// Get the attributes of a file / folder.
		/// </summary>
		internal FileAttributes2 GetFileAttributes(SftpFileEntry item)
		{
			SFTPMessage request = null;
			int requestId = this.NextRequestId();
			// An open, tracked handle is queried with FSTAT. Otherwise the entry's path is queried
			// with STAT.
			if (!this.IsHandleValid(item.GetHandle()))
			{
				request = new StatRequest(requestId, item.GetFullPath(), this.GetTextEncoding());
			}
			else
			{
				request = new FstatMessages.FstatRequest(requestId, item.GetHandle());
			}
			this.SendMessage(request);
			SFTPMessage reply = this.messageQueue.WaitForReply(requestId);
			reply.Log("Reply ");
			this.CheckReply(reply);
			FileAttributes2 result = null;
			if (reply.GetType().Equals(typeof(AttributesResponse)))
			{
				result = ((AttributesResponse)reply).GetAttributes();
			}
			else
			{
				if (reply.GetType().Equals(typeof(SshFxpStatus)))
				{
					SshFxpStatus status = (SshFxpStatus)reply;
					string text = status.GetErrorMessage() + " : " + item.GetFullPath();
					log.Warn("GetAttributes: " + text);
					throw new SFTPException(text, status.GetErrorCode());
				}
				this.ThrowUnexpectedResponse(reply);
			}
			return result;
		}

		/// <summary>Set the attributes for the file / folder</summary>
		public void SetAttributes(
				SftpFileEntry file, 
				FileAttributes2 attr
			)
		{
			// This only works on an entry with a tracked open handle. For path-based changes,
			// SetPathAttributes is used instead.
			this.ValidateHandle(file.GetHandle());
			int requestId = this.NextRequestId();
			SFTPMessage request = new FsetstatMessages.FsetstatRequest(requestId, file.GetHandle(), attr);
			this.SendMessage(request);
			this.VerifyRequestOk(requestId);
		}

		/// <summary>
		/// Returns the target of the given symbolic link.
		/// </summary>
		/// <param name="file">Source file, folder, link ot file.</param>
		/// <returns>
		/// The actual filename of the link if it's a link, 
		/// else the checked pathname.
		/// </returns>
		/// <exception cref="IOException">If call failed or request not supported</exception>
		public string ReadLink(string file)
		{	
			int requestId = this.NextRequestId();
			SFTPMessage request = new SftpReadLinkMessages.ReadLinkMessage(requestId, file, this.GetTextEncoding());
			this.SendMessage(request);
			SFTPMessage reply = this.messageQueue.WaitForReply(requestId);
			reply.Log("Reply ");
			this.CheckReply(reply);
			if (reply.GetType().Equals(typeof(SftpNameMessages.NameMessage)))
			{
				SftpFileEntry[] entries = ((SftpNameMessages.NameMessage)reply).GetEntries();
				// Unlike GetAbsolutePath, an answer with other than one entry throws rather than
				// falling back to the input.
				if (entries.Length != 1)
				{
					throw new IOException("Server responded to SSH_FXP_REALLINK with too many files!");
				}
				return entries[0].GetFullPath();
			}
			if (reply.GetType().Equals(typeof(SshFxpStatus)))
			{
				SshFxpStatus status = (SshFxpStatus)reply;
				throw new IOException(status.GetErrorMessage());
			}
			this.ThrowUnexpectedResponse(reply);
			return null;
		}

		/// <summary>
		/// Set the attributes for the file.
		/// </summary>
		public void SetPathAttributes(string file, FileAttributes2 attr)
		{
			int requestId = this.NextRequestId();
			SFTPMessage request = new SftpSetStatMessages.SetStatMessage(requestId, file, attr, this.GetTextEncoding());
			this.SendMessage(request);
			this.VerifyRequestOk(requestId);
		}

		/// <summary>
		/// Matching handle response
		/// </summary>
		/// 
		/// <exception cref="IOException">
		/// if the response was unexpected or if another I/O error occurred.
		/// </exception>
		private byte[] GetHandleResponse(int reqid)
		{
			SFTPMessage replyMsg = this.messageQueue.WaitForReply(reqid);
			// Log is called before the null check, so a null reply would fail there and the null
			// check below would not be reached.
			replyMsg.Log("Reply ");
			if (replyMsg == null)
			{
				string text = "Unexpected null server response";
				log.Error("GetHandleResponse: " + text);
				throw new SFTPException(text);
			}
			if (replyMsg.GetType().Equals(typeof(SshFxpStatus)))
			{
				SshFxpStatus status = (SshFxpStatus)replyMsg;
				log.Debug("GetHandleResponse: " + status.GetErrorMessage());
				if (this.messageHandler != null)
				{
					this.messageHandler(this, new FTPMessageEventArgs("Error - " + status.GetErrorMessage()));
				}
				throw new SFTPException(status.GetErrorMessage(), status.GetErrorCode());
			}
			// This is a direct cast. Any reply that is neither a status nor a handle raises
			// InvalidCastException instead of SFTPException.
			HandleMessages.HandleReply handleReply = (HandleMessages.HandleReply)replyMsg;
			byte[] handle = handleReply.GetHandle();
			// Every handle the server grants is recorded here. This is the only place handles are
			// added, so IsHandleValid depends on all opens going through this method.
			this.openHandles.Add(handle);
			return handle;
		}

		private void SendMessage(SFTPMessage message)
		{
			message.Log("Send ");
			this.SendData(message.BuildPayload());
		}

		internal void SendRequests(IEnumerable<SFTPMessage> messages)
		{
			// All payloads are concatenated into a single SendData call, so a batch of pipelined
			// requests goes out in one channel write.
			MemoryStream ms = new MemoryStream();
			foreach (var msg in messages)
			{
				msg.Log("Send ");
				var msgData = msg.BuildPayload();
				ms.Write(msgData, 0, msgData.Length);
			}

			this.SendData(ms.ToArray());
		}

		/// <summary>
		/// Checks if the message was received and if it indicates a successfull
		/// outcome of an operation. This means a SshFxpStatus object with status OK.
		/// </summary>
		/// 
		/// <param name="reqid"></param>
		internal bool IsStatusOk(int reqid)
		{
			// PollReply returns at once. False means only that no reply has arrived yet, not that
			// the request failed, and the caller must poll again.
			var reply = this.messageQueue.PollReply(reqid);
			if (reply == null)
				return false;
			
			reply.Log("Reply ");
			string text;
			if (!reply.GetType().Equals(typeof(SshFxpStatus)))
			{
				text = "Unexpected server response " + ((reply == null) ? "" : reply.Name);
				log.Error("VerifyRequestOK: " + text);
				if (this.messageHandler != null && reply != null)
				{
					this.messageHandler(this, new FTPMessageEventArgs("Error - unexpected response " + reply.Name));
				}
				throw new SFTPException(text);
			}
			SshFxpStatus status = (SshFxpStatus)reply;
			// Only status 0 counts as success. Any other code, including 1 (end of file), throws.
			if (status.GetErrorCode() != SshFxpStatus.SSH_FX_OK)
			{
				log.Error("VerifyRequestOK: " + status.GetErrorMessage());
				if (this.messageHandler != null)
				{
					this.messageHandler(this, new FTPMessageEventArgs("Error - " + status.GetErrorMessage()));
				}
				throw new SFTPException(status.GetErrorMessage(), status.GetErrorCode());
			}
			return true;
		}

		/// <summary>
		/// Checks if the message was received and if it indicates a successfull
		/// outcome of an operation. This means a SshFxpStatus object with status OK.
		/// </summary>
		/// 
		/// <exception cref="IOException">
		/// if the response was unexpected or if another I/O error occurred.
		/// </exception>
		internal void VerifyRequestOk(int reqid)
		{
			SFTPMessage reply = this.messageQueue.WaitForReply(reqid);
			reply.Log("Reply ");
			string text;
			// Any non-status reply throws. A data or handle reply to a request that expects only a
			// status counts as a protocol error.
			if (reply == null || !reply.GetType().Equals(typeof(SshFxpStatus)))
			{
				text = "Unexpected server response " + ((reply == null) ? "" : reply.Name);
				log.Error("VerifyRequestOK: " + text);
				if (this.messageHandler != null && reply != null)
				{
					this.messageHandler(this, new FTPMessageEventArgs("Error - unexpected response " + reply.Name));
				}
				throw new SFTPException(text);
			}
			SshFxpStatus status = (SshFxpStatus)reply;
			if (status.GetErrorCode() != SshFxpStatus.SSH_FX_OK)
			{
				log.Error("VerifyRequestOK: " + status.GetErrorMessage());
				if (this.messageHandler != null)
				{
					this.messageHandler(this, new FTPMessageEventArgs("Error - " + status.GetErrorMessage()));
				}
				throw new SFTPException(status.GetErrorMessage(), status.GetErrorCode());
			}
		}

		/// <summary>
		/// This always throws. The callers' returns that follow it are never reached.
		/// </summary>
		private void ThrowUnexpectedResponse(SFTPMessage msg)
		{
			string text = "Unexpected server response (" + msg.Name + ")";
			log.Error(text);
			if (this.messageHandler != null)
			{
				this.messageHandler(this, new FTPMessageEventArgs("Error - unexpected response " + msg.Name));
			}
			throw new SFTPException(text);
		}

		/// <summary>
		/// This guards only against a null reply, and is meant to run before the type checks in the
		/// callers.
		/// </summary>
		private void CheckReply(SFTPMessage msg)
		{
			if (msg == null)
			{
				string text = "Unexpected server response (null reply)";
				log.Error(text);
				throw new SFTPException(text);
			}
		}
	}
}
