/*
 * The key is kept, and a fresh HMac is built on each call, so calls do not carry state from one to
 * the next.
 */
using Org.BouncyCastle.Crypto.Digests;
using Org.BouncyCastle.Crypto.Macs;
using Org.BouncyCastle.Crypto.Parameters;

namespace skill.adept.bridge
{
    /// <summary>
    /// HMAC over the GOST R 34.11-94 digest (32 bytes) with the given key.
    /// </summary>
    class GostDigest
    {
        private readonly KeyParameter _key;

        public GostDigest(KeyParameter key)
        {
            _key = key;
        }

        public byte[] ComputeHmac(byte[] data)
        {
            // A new HMac per call lets one instance serve several callers without sharing a
            // partial MAC.
            HMac hmac = new HMac(new Gost3411Digest());
            hmac.Init(_key);
            hmac.BlockUpdate(data, 0, data.Length);
            // GetMacSize equals the GOST digest size, so the result is 32 bytes.
            byte[] result = new byte[hmac.GetMacSize()];
            hmac.DoFinal(result, 0);
            return result;
        }
    }
}
