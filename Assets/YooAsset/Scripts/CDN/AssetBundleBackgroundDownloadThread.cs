/*
 * Downloads one bundle at a time with UnityWebRequest and polls it from Update each frame. When
 * the request ends without a network or HTTP error and the bytes' md5 matches the file info, the
 * bytes are written synchronously to disk. Any other outcome returns the component to Idle. IsBusy
 * lets an owner skip a component that is already working.
 */
using System.Collections;
using System.Threading;
using UnityEngine;
using UnityEngine.Networking;

public class AssetBundleBackgroundDownloadThread : MonoBehaviour
{
    private string mUrl;
    private AssetBundleFileInfo mFileInfo;
    private UnityWebRequest mCurWebRequest;
    private AssetBundleDownloadAsyncFileWriter mWriter;
    private EStatus mStatus;
    private int mTotalCount;

    public enum EStatus
    {
        Idle,
        Downloading,
        Writing
    }

    public void StartDownload(string url, AssetBundleFileInfo fileInfo)
    {
        mStatus = EStatus.Downloading;
        mUrl = url;
        mFileInfo = fileInfo;
        mCurWebRequest = UnityWebRequest.Get(mUrl);
        mCurWebRequest.SendWebRequest();
    }

    public void TryCancel(AssetBundleFileInfo info)
    {
        // Matches by reference, so only the same AssetBundleFileInfo instance passed to
        // StartDownload is cancelled.
        if (mFileInfo == info)
        {
            if(mStatus == EStatus.Downloading)
            {
                mCurWebRequest.Abort();
                mCurWebRequest.Dispose();
            }
            else if (mStatus == EStatus.Writing)
            {
                System.Threading.Thread.Sleep(50);
            }
            mStatus = EStatus.Idle;
            mWriter = null;
            // Clearing the request keeps Update from polling a request that was aborted and
            // disposed.
            mCurWebRequest = null;
        }
    }

    public bool IsBusy()
    {
        return mStatus != EStatus.Idle;
    }

    private void Update()
    {
        if (mCurWebRequest != null)
        {
            if (mCurWebRequest.isDone)
            {
                // Idle is set first, so a failed or md5-mismatched download leaves the component
                // free for the next file.
                mStatus = EStatus.Idle;
                if (!mCurWebRequest.isNetworkError && !mCurWebRequest.isHttpError)
                {
                    byte[] bytes = mCurWebRequest.downloadHandler.data;
                    string md5 = Util.CalcFileMd5(bytes);
                    if (md5 == mFileInfo.md5)
                    {
                        mStatus = EStatus.Writing;
                        SyncAssetBundleWriter(bytes);
                    }
                }
                mCurWebRequest.Dispose();
                mCurWebRequest = null;
            }
        }
    }

    IEnumerator CoAssetBundleWriter(byte[] bytes)
    {
        mWriter = new AssetBundleDownloadAsyncFileWriter(mFileInfo.md5, 0, mFileInfo.size, bytes);
        yield return mWriter;
        mStatus = EStatus.Idle;
    }

    void SyncAssetBundleWriter(byte[] bytes)
    {
        AssetBundleDownloadAsyncFileWriter.WriteSync(mFileInfo.md5, 0, mFileInfo.size, bytes);
        mStatus = EStatus.Idle;
    }
}
