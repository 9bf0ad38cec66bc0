/*
 * Reads a PuTTY version 2 private key file and turns it into a key pair. ReadKeyFile parses the
 * text into the header table and the two base64 blobs, and sets the encryption flag. GetKeyPair
 * must run it first. It then derives a 32-byte cipher key from the passphrase when the file is
 * encrypted, decrypts the private blob and checks the file's HMAC-SHA1. Only after that does it
 * build an ECDSA, DSA or RSA key pair from the public and private blobs. The header, the blobs and
 * the flag are instance fields filled by each read, so an instance holds the state of the last
 * file it read.
 */
namespace PuttyKeyFormat
{
    using System;
    using System.Collections;
    using System.IO;
    using System.Security.Cryptography;
    using System.Text;
    using EnterpriseDT.Net.Ftp.Ssh;
    using EnterpriseDT.Net.Ssh.Routrek.PKI;
    using EnterpriseDT.Net.Ssh.Routrek.SSHC;
    using EnterpriseDT.Net.Ssh.Routrek.SSHCV2;
    using EnterpriseDT.Util;
    using EnterpriseDT.Util.Debug;
    using Crypto.Ciphers;
    using Crypto.KeyPairs;
    using SshWire;
    using SshKeys;

    internal class PuttyPrivateKeyFormat : IPrivateKeyFormat
    {
        private static readonly Logger log = Logger.GetLogger("PuTTYPrivateKeyFormat");


        /// <summary>
        /// Serves both as the marker that starts the header and as the header key whose value is
        /// the key algorithm name, because ReadKeyFile splits the line 'PuTTY-User-Key-File-2:
        /// &lt;algorithm&gt;' at ': '.
        /// </summary>
        private static string ALGORITHM = "PuTTY-User-Key-File-2";
        private static string ENCRYPTION = "Encryption";
        /// <summary>
        /// MAC and PRIVATE_MAC hold the same text. ReadKeyFile uses MAC to find the line that ends
        /// the private block, and GetKeyPair uses PRIVATE_MAC to look up the stored value.
        /// </summary>
        private static string MAC = "Private-MAC";
        private static string COMMENT = "Comment";
        private static string PRIVATE_MAC = "Private-MAC";

        /// <summary>
        /// Holds the key/value pairs from ReadKeyFile, including Public-Lines, Private-Lines and
        /// Private-MAC. A later read overwrites entries but never clears the table.
        /// </summary>
        private Hashtable header = new Hashtable();
        private byte[] publicKeyBlob;
        private byte[] privateKeyBlob;
        /// <summary>
        /// Set to true only when the Encryption header is exactly 'aes256-cbc'.
        /// </summary>
        private bool isEncrypted;

        /// <summary>
        /// A cheap content test that does not parse the structure: the bytes are decoded as ASCII,
        /// and both the version marker and the Private-MAC key must appear anywhere in the text.
        /// </summary>
        public static bool IsPuttyKeyData(byte[] keyFile)
        {
            string keyFileString = Encoding.ASCII.GetString(keyFile);
            if (keyFileString.IndexOf(ALGORITHM) >= 0 && keyFileString.IndexOf(PRIVATE_MAC) >= 0)
                return true;

            return false;
        }

        public KeyPair GetKeyPair(byte[] keyFile, string passphrase)
        {
            log.Info("Unpacking puTTY formatted private key");

            // Must run before anything else here, because it fills header, both blobs and
            // isEncrypted, which every later step reads.
            ReadKeyFile(keyFile);

            if (isEncrypted)
            {
                // Null and empty passphrases are rejected only for encrypted files. For
                // unencrypted files the passphrase is ignored everywhere, including in the MAC
                // key.
                if (passphrase == null || passphrase.Length == 0)
                {
                    String error = "A passphrase must be supplied";
                    log.Error(error);
                    throw new SFTPException(error);
                }
            }

            byte[] decryptedPrivateKeyBlob = null;

            SHA1CryptoServiceProvider csp = null;
            CryptoStream cs = null;
            if (isEncrypted)
            {
                // Create encryption key.
                csp = new SHA1CryptoServiceProvider();
                // The key is derived with SHA-1 over four counter bytes followed by the ASCII
                // passphrase. This is done once with 00 00 00 00 and once with 00 00 00 01, and
                // the two 20-byte digests supply the key bytes.
                cs = new CryptoStream(Stream.Null, csp, CryptoStreamMode.Write);

                // Starting sequence number.
                byte[] byteSeq = new byte[4];

                for (int i = 0; i < 4; i++)
                {
                    byteSeq[i] = 0;
                }

                // Generate first part of the encryption key.
                byte[] temp = new byte[4];
                // temp keeps the zero counter because byteSeq is reassigned to the passphrase
                // bytes below; temp is reused for the second digest.
                Array.Copy(byteSeq, temp, byteSeq.Length);

                cs.Write(byteSeq, 0, byteSeq.Length);
                // Encoding.ASCII turns each non-ASCII character into '?', so such passphrases hash
                // the same as their '?' forms.
                byteSeq = Encoding.ASCII.GetBytes(passphrase);
                cs.Write(byteSeq, 0, byteSeq.Length);
                // FlushFinalBlock completes the hash, so that csp.Hash holds the 20-byte digest.
                cs.FlushFinalBlock();
                cs.Close();
                byte[] keyPart1 = csp.Hash;

                // Extra key data.
                csp.Initialize();
                // Initialize reset csp above, so the second digest starts fresh. A new
                // CryptoStream is needed because the first one was closed.
                cs = new CryptoStream(Stream.Null, csp, CryptoStreamMode.Write);

                // Generate second part of the encryption key.
                byteSeq = temp;
                // Turns the counter into 00 00 00 01 for the second digest.
                byteSeq[byteSeq.Length - 1] = 1;
                cs.Write(byteSeq, 0, byteSeq.Length);
                byteSeq = Encoding.ASCII.GetBytes(passphrase);
                cs.Write(byteSeq, 0, byteSeq.Length);
                cs.FlushFinalBlock();
                cs.Close();

                byte[] keyPart2 = csp.Hash;

                byte[] key = new byte[32];

                using (MemoryStream memStream = new MemoryStream())
                {
                    memStream.Write(keyPart1, 0, keyPart1.Length);
                    memStream.Write(keyPart2, 0, keyPart2.Length);
                    // Example: 20 bytes of keyPart1 plus 20 of keyPart2 make 40 bytes. Bytes 0 to
                    // 31 are kept, which drops the last 8 bytes of keyPart2.
                    Array.Copy(memStream.ToArray(), 0, key, 0, 32);
                }

                // InitVector
                byte[] initVector = new byte[32];
                // The cipher is given an all-zero IV.
                for (int i = 0; i < initVector.Length; i++)
                {
                    initVector[i] = 0;
                }

                // Here this is always 'aes256-cbc', since isEncrypted is only set for that value.
                string encMethod = (String)header[ENCRYPTION];

                // Choose cipher method.
                CipherAlgorithm cipherSpec = CipherFactory.GetCipherAlgorithm(encMethod);
                // Create cipher.
                BlockCipher cipher = CipherFactory.CreateCipher(cipherSpec, key, initVector);
                // The plaintext keeps the blob's full length. The readers below take only the
                // leading fields, so any trailing bytes are left unread.
                decryptedPrivateKeyBlob = new byte[privateKeyBlob.Length];
                cipher.Decrypt(privateKeyBlob, 0, privateKeyBlob.Length, decryptedPrivateKeyBlob, 0);
            }
            else
                decryptedPrivateKeyBlob = privateKeyBlob;

            // Compute MAC
            string algorithm = (String)header[ALGORITHM];
            string encryption = (String)header[ENCRYPTION];
            string comment = (String)header[COMMENT];

            // The MAC input is the algorithm name, the encryption name, the comment, the public
            // blob and the decrypted private blob, written in this order through PacketWriter. Any
            // change to the order or contents breaks the comparison with the file's Private-MAC.
            PacketWriter macBuf = new PacketWriter();
            macBuf.WriteString(algorithm);
            macBuf.WriteString(encryption);
            macBuf.WriteString(comment);
            macBuf.WriteString(publicKeyBlob);
            macBuf.WriteString(decryptedPrivateKeyBlob);
            // macKey holds the bytes fed into the inner hash below.
            byte[] macKey = macBuf.ToByteArray();

            csp = new SHA1CryptoServiceProvider();
            cs = new CryptoStream(Stream.Null, csp, CryptoStreamMode.Write);
            // The MAC key is the SHA-1 of this fixed ASCII tag, followed by the passphrase only
            // when the file is encrypted.
            byte[] macTag = Encoding.ASCII.GetBytes("putty-private-key-file-mac-key");
            cs.Write(macTag, 0, macTag.Length);

            if (isEncrypted)
            {
                macTag = Encoding.ASCII.GetBytes(passphrase);
                cs.Write(macTag, 0, macTag.Length);
            }

            cs.FlushFinalBlock();
            cs.Close();
            byte[] key1 = csp.Hash;
            SHA1CryptoServiceProvider csp2 = new SHA1CryptoServiceProvider();
            CryptoStream cs2 = new CryptoStream(Stream.Null, csp2, CryptoStreamMode.Write);
            SHA1CryptoServiceProvider csp3 = new SHA1CryptoServiceProvider();
            CryptoStream cs3 = new CryptoStream(Stream.Null, csp3, CryptoStreamMode.Write);
            // Together with GenMACKey this forms HMAC-SHA1. cs2 hashes the key XOR 0x36 block and
            // then the message; cs3 hashes the key XOR 0x5c block and then cs2's digest. The pad
            // blocks must be written before any other data.
            GenMACKey(cs2, cs3, key1);
            cs2.Write(macKey, 0, macKey.Length);
            cs2.FlushFinalBlock();
            cs2.Close();
            byte[] idKey = csp2.Hash;
            // The outer hash takes the inner digest, so cs2 must be finished before cs3 is fed.
            cs3.Write(idKey, 0, idKey.Length);
            cs3.FlushFinalBlock();
            cs3.Close();
            byte[] pubKeyHash = csp3.Hash;
            // Hex text of the 20-byte result, compared below with the header value.
            String mac = HexConversion.HandleFormatter.ToHexString(pubKeyHash);

            string keyMac = (String)header[PRIVATE_MAC];

            // ToUpper on both sides makes the comparison case-insensitive. For an encrypted file,
            // a wrong passphrase gives a wrong key and wrong plaintext, so a mismatch is reported
            // as a wrong passphrase.
            if (keyMac.ToUpper() != mac.ToUpper())
            {
                string error = isEncrypted ? "Wrong passphrase" : "MAC failed";
                log.Error("MAC mismatch: " + error);
                throw new SFTPException(error);
            }

            SSH2DataReader publicBuf = new SSH2DataReader(publicKeyBlob);
            SSH2DataReader privateBuf = new SSH2DataReader(decryptedPrivateKeyBlob);

            // Key material is used only after the MAC has matched. The three ECDSA names share one
            // path, and the curve name comes from the parsed public blob.
            if ("ecdsa-sha2-nistp256" == algorithm ||
                "ecdsa-sha2-nistp384" == algorithm ||
                "ecdsa-sha2-nistp521" == algorithm)
            {
                PublicKeyAlgorithm publicKeyAlgorithm = AlgorithmResolver.GetPublicKeyAlgorithm(algorithm);

                EcdsaPublicKey keyParser = (EcdsaPublicKey)new PublicKeyFactory().ParsePublicKey(publicKeyBlob, null);

                // The first string of the private blob is the private scalar. BouncyCastle's
                // BigInteger(byte[]) reads it as big-endian two's complement, so a leading zero
                // byte keeps it positive.
                byte[] kBytes = privateBuf.ReadString();
                Org.BouncyCastle.Math.BigInteger d = new Org.BouncyCastle.Math.BigInteger(kBytes);

                return new ECDSAKeyPair(keyParser.GetCurveName(), publicKeyAlgorithm, d);
            }
            else if ("ssh-dss" == algorithm)
            {
                // The name inside the public blob is read only to move past it; it is not checked
                // against the header.
                string algo = Encoding.ASCII.GetString(publicBuf.ReadString());
                BigInteger p = publicBuf.ReadMPInt();
                BigInteger q = publicBuf.ReadMPInt();
                BigInteger g = publicBuf.ReadMPInt();
                BigInteger y = publicBuf.ReadMPInt();
                // x is the only field read from the DSA private blob.
                BigInteger x = privateBuf.ReadMPInt();

                // The arguments go in the order p, g, q, y, x, which differs from the read order
                // p, q, g, y.
                return new DSAKeyPair(p, g, q, y, x);
            }
            else if ("ssh-rsa" == algorithm)
            {
                string algo = Encoding.ASCII.GetString(publicBuf.ReadString());
                BigInteger m = publicBuf.ReadMPInt();
                BigInteger e = publicBuf.ReadMPInt();
                // Private RSA fields follow PuTTY's order: d, p, q, then the CRT coefficient.
                BigInteger d = privateBuf.ReadMPInt();
                BigInteger p = privateBuf.ReadMPInt();
                BigInteger q = privateBuf.ReadMPInt();
                BigInteger inverseQ = privateBuf.ReadMPInt();
                // The constructor takes q before p, the reverse of the order in which they were
                // read.
                return new RSAKeyPair(m, d, e, q, p, inverseQ);
            }

            // Reached for any other algorithm name, after the MAC has already been verified.
            throw new SFTPException("Unknown algorithm: " + algorithm);
        }

        /// <summary>
        /// Writes the HMAC inner and outer key blocks to cs2 and cs3. Each is 64 bytes (SHA-1's
        /// block size), filled with 0x36 or 0x5c and XORed with the key's leading bytes. key1 must
        /// be at most 64 bytes; here it is a 20-byte digest, so bytes 20 to 63 stay plain pad.
        /// </summary>
        private void GenMACKey(CryptoStream cs2, CryptoStream cs3, byte[] key1)
        {
            byte[] pad1 = new byte[64];

            for (int i = 0; i < pad1.Length; i++)
            {
                pad1[i] = 0x36;
            }

            for (int i = 0; i < key1.Length; i++)
            {
                pad1[i] ^= key1[i];
            }

            cs2.Write(pad1, 0, pad1.Length);

            // The same array is refilled, so the inner block is overwritten once it has been
            // written.
            for (int i = 0; i < pad1.Length; i++)
            {
                pad1[i] = 0x5c;
            }

            for (int i = 0; i < key1.Length; i++)
            {
                pad1[i] ^= key1[i];
            }

            cs3.Write(pad1, 0, pad1.Length);
        }

        /// <summary>
        /// Parses the text in this order: a version line and further 'Key: value' header lines,
        /// then base64 public lines up to the Private-Lines line, then base64 private lines up to
        /// the Private-MAC line. The Public-Lines and Private-Lines counts are stored, but each
        /// block's end is found by these marker lines instead.
        /// </summary>
        private void ReadKeyFile(byte[] keyFile)
        {
            try
            {
                using (StreamReader reader = new StreamReader(new MemoryStream(keyFile), Encoding.ASCII))
                {
                    // Skip to the file version line
                    String line;
                    // Lines before the version marker are skipped. Reaching the end of the file
                    // without one is a format error.
                    do
                    {
                        line = reader.ReadLine();
                        if (line == null)
                            throw new SFTPException("Incorrect file format!");
                    } while (!line.StartsWith(ALGORITHM));

                    // Read header
                    while (line != null)
                    {
                        int colon = line.IndexOf(": ");

                        // A line without ': ', or with it at position 0, ends the header. Normally
                        // this is the first base64 public line, which holds no colon.
                        if (colon > 0)
                        {
                            // A trailing backslash marks a continued value: it is dropped and the
                            // next line is appended, so 'Comment: ab\' followed by 'cd' gives
                            // 'Comment: abcd'.
                            while (line.EndsWith("\\"))
                            {
                                line = line.Substring(0, line.Length - 1);
                                String next = reader.ReadLine();
                                if (next == null)
                                    throw new SFTPException("Incorrect file format!");
                                line += next;
                            }

                            String key = line.Substring(0, colon);
                            String val = line.Substring(colon + 2);
                            header[key] = val;
                        }
                        else
                            break;

                        line = reader.ReadLine();
                    }

                    // Running out of lines inside the header means there is no public key data.
                    if (line == null)
                        throw new SFTPException("Incorrect file format!");

                    // Read public key
                    StringBuilder buf = new StringBuilder();
                    // The line that ended the header is the first public base64 line, so it is
                    // kept.
                    buf.Append(line);
                    line = reader.ReadLine();
                    if (line == null)
                        throw new SFTPException("Invalid file format!");
                    while (!line.StartsWith("Private-Lines"))
                    {
                        buf.Append(line);
                        line = reader.ReadLine();
                        if (line == null)
                            throw new SFTPException("Invalid file format!");
                    }

                    // Extract and set the private line count.
                    int colonMac = line.IndexOf(": ");
                    String keyMac = line.Substring(0, colonMac);
                    String valMac = line.Substring(colonMac + 2);
                    header[keyMac] = valMac;
                    publicKeyBlob = Base64Codec.Decode(Encoding.ASCII.GetBytes(buf.ToString()));

                    // Read private key blob.
                    buf.Length = 0;
                    // Private base64 lines run until the Private-MAC line, whose value is stored
                    // for GetKeyPair. Reaching the end of the file first is an error.
                    while (true)
                    {
                        line = reader.ReadLine();
                        if (line == null)
                            throw new SFTPException("Invalid file format!");
                        if (line.StartsWith(MAC))
                        {
                            int colonPrv = line.IndexOf(": ");
                            String keyPrv = line.Substring(0, colonPrv);
                            String valPrv = line.Substring(colonPrv + 2);
                            header[keyPrv] = valPrv;
                            break;
                        }
                        buf.Append(line);
                    }

                    privateKeyBlob = Base64Codec.Decode(Encoding.ASCII.GetBytes(buf.ToString()));

                    // Check for encryption
                    String encMethod = (String)header[ENCRYPTION];

                    // String == compares values, so 'none' or any other value leaves the key
                    // treated as unencrypted.
                    if ("aes256-cbc" == encMethod)
                        isEncrypted = true;
                }
            }
            catch (IOException ex)
            {
                // I/O failures while reading are rethrown as SFTPException with the same message.
                throw new SFTPException(ex.Message);
            }
        }
    }
}
