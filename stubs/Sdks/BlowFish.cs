// Stand-in of the BlowFishCS library (BlowFishCS.BlowFish): Blowfish in ECB mode with PKCS7 padding, done by BouncyCastle's BlowfishEngine.
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Paddings;
using Org.BouncyCastle.Crypto.Parameters;

namespace BlowFishCS
{
    /// <summary>Decrypt_ECB(Encrypt_ECB(x)) gives back x exactly (PKCS7 pads to the 8-byte block).</summary>
    public class BlowFish
    {
        private readonly byte[] key;

        public BlowFish(byte[] key)
        {
            this.key = (byte[])key.Clone();
        }

        public byte[] Encrypt_ECB(byte[] data) => Run(true, data);

        public byte[] Decrypt_ECB(byte[] data) => Run(false, data);

        private byte[] Run(bool encrypt, byte[] data)
        {
            var cipher = new PaddedBufferedBlockCipher(new BlowfishEngine(), new Pkcs7Padding());
            cipher.Init(encrypt, new KeyParameter(key));
            return cipher.DoFinal(data);
        }
    }
}
