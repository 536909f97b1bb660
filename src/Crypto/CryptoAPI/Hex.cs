/*
 * Exposes four public static hex helpers, each of which forwards its argument unchanged to the
 * same-named Utils method and returns that result.
 */
namespace IxriVan.Crypto.CryptoAPI
{
    public static class Hex
    {
        public static byte[] DecodeHexString(string s)
        {
            return Utils.DecodeHexString(s);
        }

        public static byte[] DecodeHexStringToInt(string s)
        {
            return Utils.DecodeHexStringToInt(s);
        }

        public static string EncodeHexString(byte[] sArray)
        {
            return Utils.EncodeHexString(sArray);
        }

        public static string EncodeHexStringFromInt(byte[] sArray)
        {
            return Utils.EncodeHexStringFromInt(sArray);
        }
    }
}
