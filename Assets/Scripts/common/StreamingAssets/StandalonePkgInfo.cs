/*
 * Row type for a package file entry (local path, md5 and size) parsed through ConfigRowAutoParse.
 * It also carries a web request slot and a load status, which start as null and None and are set
 * by callers.
 */
using ALVELIA;
using UnityEngine.Networking;

public class StandalonePkgInfo : ConfigRowAutoParse
{
    public enum EStatus
    {
        None,
        Loading,
        Success,
        Failed,
    }

    public string localFilePath;
    public string md5;
    public int size;



    UnityWebRequest mWebReq = null;
    EStatus mStatus = EStatus.None;

    public UnityWebRequest webReq
    {
        get { return mWebReq; }
        set { mWebReq = value; }
    }

    public EStatus status
    {
        get { return mStatus; }
        set { mStatus = value; }
    }
}
