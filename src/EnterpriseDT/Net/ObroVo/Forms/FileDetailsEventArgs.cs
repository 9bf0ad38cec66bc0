using System;

namespace EnterpriseDT.Net.ObroVo.Forms
{
    /// <summary>
    /// Carries the changed details of a shared file.
    /// </summary>
    public class FileDetailsEventArgs : EventArgs
    {
        public FileDetailsEventArgs(ShareFileInfo file)
        {
            File = file;
        }

        public ShareFileInfo File { get; private set; }
    }
}
