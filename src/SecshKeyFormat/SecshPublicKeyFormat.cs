/*
 * Recognises an SSH2 public key file bounded by '---- BEGIN SSH2 PUBLIC KEY ----' and '---- END
 * SSH2 PUBLIC KEY ----' and decodes the raw key blob from it. IsFormatted only checks that both
 * marker lines appear. DecodeKey skips to the begin line and passes over 'Key: value' header
 * lines, including backslash-continued ones. It then joins the following lines up to the end
 * marker and base64-decodes them.
 */
namespace SecshKeyFormat
{
    using System.IO;
    using Crypto.Hashing;
    using SshKeys;
    using System.Text;
    using EnterpriseDT.Util.Debug;

    internal class SecshPublicKeyFormat : IPublicKeyFormat
    {
        private static Logger log = Logger.GetLogger("SECSHPublicKeyFormat");


        public bool IsFormatted(byte[] keyFile)
        {
            string keyFileString = Encoding.ASCII.GetString(keyFile);

            // Good enough a test...
            if (keyFileString.IndexOf("---- BEGIN SSH2 PUBLIC KEY ----") >= 0 &&
                keyFileString.IndexOf("---- END SSH2 PUBLIC KEY ----") >= 0)
                return true;

            return false;
        }

        public byte[] DecodeKey(byte[] keyFile)
        {
            // This reader uses StreamReader's default encoding, unlike the ASCII check in
            // IsFormatted.
            using (StreamReader reader = new StreamReader(new MemoryStream(keyFile)))
            {
                string line;

                do
                {
                    line = reader.ReadLine();

                    if (line == null)
                    {
                        string error = "Incorrect file format - should start with '---- BEGIN SSH2 PUBLIC KEY ----'";
                        log.Error(error);
                        throw new EnterpriseDT.Net.Ftp.Ssh.SFTPException(error);
                    }
                } while (!line.EndsWith("---- BEGIN SSH2 PUBLIC KEY ----"));

                while (true)
                {
                    line = reader.ReadLine();

                    if (line == null)
                    {
                        string error = "Incorrect file format - data missing";
                        log.Error(error);
                        throw new EnterpriseDT.Net.Ftp.Ssh.SFTPException(error);
                    }

                    // A line without ': ', or with it at the start, is taken as the first base64
                    // line and ends the header.
                    int colon = line.IndexOf(": ");
                    if (colon <= 0)
                        break;

                    // A continued header value is skipped line by line until a line that does not
                    // end in a backslash.
                    while (line.EndsWith("\\"))
                        line = reader.ReadLine();
                }

                string sBuffer = "";

                do
                {
                    // Base64 lines are joined with no separator, and the line holding the end
                    // marker is not added.
                    sBuffer += line;

                    line = reader.ReadLine();

                    if (line == null)
                    {
                        string error = "Incorrect file format - data missing";
                        log.Error(error);
                        throw new EnterpriseDT.Net.Ftp.Ssh.SFTPException(error);
                    }
                } while (!line.EndsWith("---- END SSH2 PUBLIC KEY ----"));

                // Decodes the joined base64 text into the key blob that is returned.
                return Base64Codec.Decode(Encoding.ASCII.GetBytes(sBuffer));
            }
        }
    }
}
