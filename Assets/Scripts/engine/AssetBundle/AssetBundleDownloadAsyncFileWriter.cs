/*
 * Writes one slice of a downloaded buffer to a file named by an MD5 in the persistent-data cache
 * directory. The constructor starts an asynchronous write, and a coroutine can yield on the
 * object, because keepWaiting stays true until that write's IAsyncResult completes. WriteSync does
 * the same write on the calling thread. Both create the directory first, and FileMode.Create
 * replaces any existing file.
 */
using System;
using System.IO;
using UnityEngine;
using YooAsset;

// handle file download.
public class AssetBundleDownloadAsyncFileWriter : CustomYieldInstruction
{
    /// <summary>
    /// Null when the constructor failed before BeginWrite, which makes keepWaiting false at once.
    /// </summary>
    protected IAsyncResult mAsyncState;
    protected FileStream mFileStream;
    protected bool mSuccess = false;

    public AssetBundleDownloadAsyncFileWriter(string md5, int offset, int size, byte[] bytes)
    {
        string fileName = GetDiskFileUrl(md5);

        try
        {
            string directory = System.IO.Path.GetDirectoryName(fileName);
            if (!System.IO.Directory.Exists(directory))
            {
                System.IO.Directory.CreateDirectory(directory);
            }
            mFileStream = new FileStream(fileName, FileMode.Create, FileAccess.Write);
            mAsyncState = mFileStream.BeginWrite(bytes, offset, size, new AsyncCallback(OnWriteFinished), mFileStream);
        }
        catch (Exception)
        {
            Debug.LogError("AssetBundleDownloadAsyncFileWriter failed:" + fileName);
            mFileStream?.Close();
            mSuccess = false;
        }
    }

    /// <summary>
    /// Callback for BeginWrite and may run on another thread; it ends the write and closes the
    /// stream passed as state.
    /// </summary>
    private void OnWriteFinished(IAsyncResult asr)
    {
        using (Stream stream = (Stream)asr.AsyncState)
        {
            // Finish writing data to the file
            stream.EndWrite(asr);
            // Shouldn't have to Flush, as the file should be flushed
            // when the stream is closed, but the Flush shouldn't hurt.
            stream.Close();
            mSuccess = true;
        }
    }
    /// <summary>
    /// Example: md5 "abc" maps to persistentDataPath/___Cache/abc.
    /// </summary>
    static public string GetDiskFileUrl(string md5)
    {
        return string.Format("{0}/{1}/{2}", Application.persistentDataPath, "___Cache", md5);
    }

    public override bool keepWaiting
    {
        get
        {
            if (mAsyncState == null || mAsyncState.IsCompleted)
            {
                return false;
            }
            return true;
        }
    }

    /// <summary>
    /// Writes bytes[offset, offset+size) to the MD5-named file; any exception is logged and gives
    /// false.
    /// </summary>
    static public bool WriteSync(string md5, int offset, int size, byte[] bytes)
    {
        string fileName = GetDiskFileUrl(md5);
        try
        {
            string directory = System.IO.Path.GetDirectoryName(fileName);
            if (!System.IO.Directory.Exists(directory))
            {
                System.IO.Directory.CreateDirectory(directory);
            }
            using FileStream fileStream = new FileStream(fileName, FileMode.Create, FileAccess.Write);
            fileStream.Write(bytes, offset, size);
            fileStream.Close();
            return true;
        }
        catch (Exception)
        {
            Debug.LogError("AssetBundleDownloadAsyncFileWriter failed:" + fileName);
            return false;
        }
    }
}
