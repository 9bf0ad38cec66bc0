/*
 * Hands a list of file paths and an optional share type to a remote service client, logging the
 * request and its outcome, and turns any failure inside the call into a false result instead of an
 * exception.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using EnterpriseDT.Util.Debug;
using EnterpriseDT.Net.ObroVo;

namespace MenuShare
{
    /// <summary>
    /// Class to accept a share from context menu right click
    /// </summary>
    static class ShareMenu
    {
        private static EnterpriseDT.Util.Debug.Logger Log = EnterpriseDT.Util.Debug.Logger.GetLogger("ShareFromMenu");

        /// <summary>
        /// Store the file
        /// </summary>
        public static bool StoreFile(List<string> files, ShareType? shareType)
        {
            // This runs before the try, so a null list throws to the caller rather than returning
            // false.
            Log.Info("Store({0}) called", string.Join(", ", files.ToArray()));
            try
            {
                // The client is disposed whether the call succeeds or throws.
                using (RemoteClient.RemoteServiceClient client = new RemoteClient.RemoteServiceClient())
                {
                    client.StoreFile(files, shareType);
                    Log.Debug("Store file {0} successfully", string.Join(", ", files.ToArray()));
                    return true;
                }
            }
            catch (Exception err)
            {
                // Any exception, including one from creating or disposing the client, is logged by
                // message only and yields false.
                Log.Error("Failed to share file: " + err.Message);
            }

            return false;
        }
    }
}
