/*
 * Adapts the .NET Aes class to the IBlockCipher interface so callers can encrypt or decrypt single
 * 16-byte blocks. Init sets the key, ECB mode and no padding, then builds one transformer for the
 * chosen direction. ProcessBlock runs each block through that transformer, so Init must come
 * first.
 */
using System;
using System.Security.Cryptography;

using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Parameters;

namespace EnterpriseDT.BouncyCastle.Crypto.Engines {

    /// <summary>
    /// AES engine, Microsoft .NET implementation.
    /// </summary> 
	
    public class AesDotNETEngine : IBlockCipher {
        private Aes aes;
        private bool inEncryptionMode;
        private ICryptoTransform transformer;
        public AesDotNETEngine() {
            aes = new AesManaged();
        }
        ~AesDotNETEngine() {
            try {
                if (transformer != null) {
                    transformer.Dispose();
                    transformer = null;
                }
                if (aes != null) {
                    aes.Dispose();
                    aes = null;
                }
            } catch (Exception) { }
        }
        /// <summary>
        /// The parameters must be a KeyParameter, whose key bytes become the AES key.
        /// </summary>
        public virtual void Init(bool forEncryption, ICipherParameters parameters) {
            KeyParameter k = parameters as KeyParameter;
            aes.Key = k.GetKey();
            aes.Padding = PaddingMode.None;
            aes.BlockSize = 128;
            aes.Mode = CipherMode.ECB;
            this.inEncryptionMode = forEncryption;
            if (forEncryption)
                transformer = aes.CreateEncryptor();
            else
                transformer = aes.CreateDecryptor();
        }
        public virtual string AlgorithmName { get { return "AES"; } }
        public virtual bool IsPartialBlockOkay { get { return false; } }
        public virtual int GetBlockSize() { return 16; }
        public virtual int ProcessBlock(byte[] input, int inOff, byte[] output, int outOff) {
            // Input must hold 16 bytes from inOff, and output must have room for 16 at outOff.
            return transformer.TransformBlock(input, inOff, 16, output, outOff);
        }
        /// <summary>
        /// ECB without padding carries no state between blocks, so there is nothing to clear.
        /// </summary>
        public virtual void Reset() { }
    }

}
