/*
 * Declares an internal helper class that has no members.
 */
namespace Sftp.Support {
	internal class SftpHelpers {
	}
}
