/*
 * The key is taken as its UTF-8 bytes, and the data array is changed in place rather than copied.
 */
using System.Text;

// RC4 stream cipher, in place: the same call encrypts and decrypts
public static class RC4Util
{
    public static void Encrypt(string key, ref byte[] data)
    {
        byte[] k = Encoding.UTF8.GetBytes(key);
        byte[] s = new byte[256];
        for (int i = 0; i < 256; i++)
        {
            s[i] = (byte)i;
        }
        // Key scheduling leaves s as a permutation of 0..255 shuffled by the key bytes, which are
        // reused cyclically: a 3-byte key is read as k0 k1 k2 k0 k1 …
        for (int i = 0, j = 0; i < 256; i++)
        {
            j = (j + s[i] + k[i % k.Length]) & 0xff;
            (s[i], s[j]) = (s[j], s[i]);
        }
        for (int n = 0, i = 0, j = 0; n < data.Length; n++)
        {
            i = (i + 1) & 0xff;
            j = (j + s[i]) & 0xff;
            (s[i], s[j]) = (s[j], s[i]);
            // The keystream depends only on the key, so byte n of any input always meets the same
            // keystream byte.
            data[n] ^= s[(s[i] + s[j]) & 0xff];
        }
    }

    public static void Decrypt(string key, ref byte[] data)
    {
        Encrypt(key, ref data);
    }
}
