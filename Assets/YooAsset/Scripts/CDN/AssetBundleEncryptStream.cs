/*
 * FileStream that XORs every byte with a one-byte key. Because XOR undoes itself, Read decodes
 * what Write encoded. Write transforms the caller's array in place, so that array holds encoded
 * bytes afterwards.
 */
using System.IO;

public class AssetBundleEncryptStream : FileStream
{
    byte key;
    public AssetBundleEncryptStream(byte key, string path, FileMode mode, FileAccess access, FileShare share, int bufferSize, bool useAsync)
        : base(path, mode, access, share, bufferSize, useAsync)
    {
        this.key = key;
    }

    public override int Read(byte[] array, int offset, int count)
    {
        int val = base.Read(array, offset, count);
        for (int i = offset; i < offset + val; ++i)
        {
            array[i] ^= key;
        }
        return val;
    }

    public override void Write(byte[] array, int offset, int count)
    {
        for (int i = offset; i < offset + count; ++i)
        {
            array[i] ^= key;
        }
        base.Write(array, offset, count);
    }
}
