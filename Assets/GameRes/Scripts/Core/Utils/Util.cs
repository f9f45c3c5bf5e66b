/*
 * Small helpers used by the client: a cache-busting query suffix, the player version, and MD5
 * digests of text, byte arrays and files, all returned as lowercase hex.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using UnityEngine;

public static class Util
{
    // appended to every CDN url so that no cache answers for it
    public static string TimeStamp()
    {
        return "?t=" + DateTime.UtcNow.Ticks;
    }

    public static string GetVersion()
    {
        return Application.version;
    }

    public static string MD5Service(string content)
    {
        return ToHex(MD5.HashData(Encoding.UTF8.GetBytes(content)));
    }

    public static string CalcFileMd5(byte[] bytes)
    {
        return ToHex(MD5.HashData(bytes));
    }

    public static string GetFileMd5FromStream(string path)
    {
        // The file is hashed from the stream instead of being read whole into memory.
        using (FileStream stream = File.OpenRead(path))
        {
            return ToHex(MD5.HashData(stream));
        }
    }

    static string ToHex(byte[] hash)
    {
        // A 16-byte MD5 digest gives 32 lowercase hex characters.
        return Convert.ToHexString(hash).ToLowerInvariant();
    }
}
