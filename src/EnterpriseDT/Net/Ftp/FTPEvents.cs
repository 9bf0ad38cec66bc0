/*
 * Carries event data for FTP operations. One class is a base for events that can be cancelled: its
 * Cancel flag starts at a caller-chosen default, and it records whether cancelling is allowed. The
 * other holds a directory listing's path, files and any error. Both report Succeeded only as the
 * absence of an exception.
 */
namespace EnterpriseDT.Net.Ftp{using System;using System.Collections;using EnterpriseDT.Util;public class FTPCancelableEventArgs:FTPEventArgs{private bool cancel;private bool canBeCancelled;private Exception ex;protected FTPCancelableEventArgs(bool canBeCancelled,bool defaultCancelValue,Exception ex){cancel=defaultCancelValue;this.canBeCancelled=canBeCancelled;this.ex=ex;}public virtual bool Cancel {get{ return cancel;}set{cancel=value;} }
internal bool CanBeCancelled {get{ return canBeCancelled;} }
public bool Succeeded {get{ return ex==null;} }
public Exception Exception {get{ return ex;} }
}public class FTPDirectoryListEventArgs:FTPEventArgs{private string dirPath;private FTPFile[] files;private Exception ex;public FTPFile[] FileInfos {
get{ return files;} }
[Obsolete("Use DirectoryName or DirectoryPath")]
[System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Never)]public string Directory {get{ return dirPath;} }
/// <summary>
/// DirectoryName returns the last path component via PathUtil.GetFileName, while DirectoryPath
/// returns the path exactly as given.
/// </summary>
public string DirectoryName {get{ return PathUtil.GetFileName(dirPath);} }
public string DirectoryPath {get{ return dirPath;} }
public bool Succeeded {get{ return ex==null;} }
public Exception Exception {get{ return ex;} }
/// <summary>
/// The path-only constructor leaves files and the exception null, so such an event reports
/// Succeeded with a null FileInfos.
/// </summary>
internal FTPDirectoryListEventArgs(string dirPath){this.dirPath=dirPath;}internal FTPDirectoryListEventArgs(string dirPath,FTPFile[] files,Exception ex){this.dirPath=dirPath;this.files=files;this.ex=ex;}}}
