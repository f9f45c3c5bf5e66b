/*
 * Asks the CDN for the version text of the current channel and compares it, number by number, with
 * the local version, setting updateType to Big when the remote one is newer. CheckClientVersion
 * does the download and passes both token lists to UpdateType, which makes the decision. The two
 * coroutines, when started, fill updateInfo and the APK checksum in the same way. Results live in
 * private fields read through the properties, and the object is kept alive across scene loads.
 */
using Cysharp.Threading.Tasks;
using System.Collections;
using UnityEngine;
using UnityEngine.Networking;

namespace ALVELIA
{
    public class VersionMgr : SingletonObject<VersionMgr>
    {
        public enum EUpdateType
        {
            None = 0,  //无需更新
            Big = 1, //大版本更新,有本地包的下载链接,主要用于重大更新
        }

        void Start()
        {
            GameObject.DontDestroyOnLoad(gameObject);
        }


        public string netVersion { get => mNetVersion; }

        public string netApkMd5 { get => mNetApkMd5; }

        public string updateInfo { get => mUpdateInfo; }

        public EUpdateType updateType { get => mUpdateType; }


        public async UniTask CheckClientVersion()
        {
            // The request is sent only while no update has been found. mUpdateType changes only
            // inside UpdateType, which is reached only past this check, so a Big result stays for
            // the life of this object.
            if (updateType == EUpdateType.None)
            {
                string channelName = AppSetting.GetChannelName();
                // For a channel named abc the path is the CDN root plus abc/pc/abcversion.yxlr,
                // with the Util.TimeStamp() text appended straight after the file name.
                string versionURL = AppSetting.GetCDN() + channelName + "/pc/" + channelName + "version.yxlr" + Util.TimeStamp();

                Debug.Log("versionURL=" + versionURL);

                using var webRequest = UnityWebRequest.Get(versionURL);
                await webRequest.SendWebRequest();

                // On failure nothing changes: mNetVersion keeps its earlier value and updateType
                // stays None.
                if (webRequest.isDone && webRequest.result == UnityWebRequest.Result.Success)
                {
                    // Trim removes whitespace and line breaks around the downloaded text, and the
                    // trimmed text is also what netVersion returns.
                    mNetVersion = webRequest.downloadHandler.text.Trim();

                    var netVersionTokenList = new StringList();
                    netVersionTokenList.Parse(mNetVersion, '.');
                    var curVersionTokenList = new StringList();
                    curVersionTokenList.Parse(Util.GetVersion(), '.');

                    Debug.Log("NetVersion=" + mNetVersion);
                    Debug.Log("LocalVersion=" + Util.GetVersion());

                    UpdateType(netVersionTokenList, curVersionTokenList);
                }
            }

        }



        IEnumerator GetUpdateInfo()
        {
            string url = AppSetting.GetCDN() + AppSetting.GetChannelName() + "/" + "updateinfo.yxlr" + Util.TimeStamp();

            Debug.Log("UpdateInfo=" + url);

            using UnityWebRequest webRequest = UnityWebRequest.Get(url);

            yield return webRequest.SendWebRequest();

            if (webRequest.isDone)
            {
                if (!webRequest.isHttpError && !webRequest.isNetworkError)
                {
                    mUpdateInfo = webRequest.downloadHandler.text;
                }
            }
        }

        IEnumerator GetNetApkMd5()
        {
            string url = GetApkDownloadUrl() + ".md5" + Util.TimeStamp();
            Debug.Log("download apk md5:" + url);
            using UnityWebRequest webRequest = UnityWebRequest.Get(url);

            yield return webRequest.SendWebRequest();

            if (webRequest.isDone && !webRequest.isHttpError && !webRequest.isNetworkError)
            {
                Debug.Log(webRequest.downloadHandler.text);
                mNetApkMd5 = webRequest.downloadHandler.text;
            }
            else
            {
                // A failed request clears the checksum, so netApkMd5 is empty rather than left
                // over from an earlier request.
                mNetApkMd5 = "";
            }
        }
        string mNetVersion = "";
        string mNetApkMd5 = "";

        /// <summary>
        /// Walks both lists up to the shorter length and lets the first differing number decide.
        /// Remote 1.2.10 against local 1.2.9 gives Big at the third token, and 1.3 against 1.4
        /// gives None. If every compared token matches, as with 1.2 against 1.2.5, mUpdateType is
        /// left unchanged; a non-numeric token counts as 0.
        /// </summary>
        void UpdateType(StringList netVersionTokenList, StringList curVersionTokenList)
        {
            int minCount = Mathf.Min(netVersionTokenList.variables.Count, curVersionTokenList.variables.Count);
            for (int i = 0; i < minCount; i++)
            {
                int nv = netVersionTokenList.variables[i].intValue;
                int cv = curVersionTokenList.variables[i].intValue;
                if (nv != cv)
                {
                    if (nv > cv)
                    {
                        mUpdateType = EUpdateType.Big;
                        break;
                    }
                    else if (cv > nv)
                    {
                        mUpdateType = EUpdateType.None;
                        break;
                    }
                }
            }
        }

        //获取大版本
        public string GetApkDownloadUrl()
        {
            return AppSetting.clientSetting.appWebUrl;
        }
        string mUpdateInfo = "";

        EUpdateType mUpdateType;
    }
}
