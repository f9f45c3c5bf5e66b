using System;
using System.Collections.Generic;
using ALVELIA;
using ET;
using UnityEngine;
using YooAsset;
using Cysharp.Threading.Tasks;

public class AppSetting
{
    public static int debugRoomID = 0;

    static string an = "";

    public static string assetProjFullPath = Application.dataPath + "/";
	public static string assetProjLocalPath = "Assets/";

	static string mChannelName = null;
	static string mLocalVersion = null;
	static string sdk = "";
    static int sdkDebugMode = -1;

    public static string OverrideApkPatchUrl = "";

    #region CDN
    static List<string> mCDNList = new List<string>();
    static string mCDN = null;
    #endregion

    #region ClientSetting
    static ConfigClientSettingList mClientSettingList = new ConfigClientSettingList();
    static ConfigClientSetting mClientSetting = null;
    #endregion

    static int mNewAgentId = 0;
	public static bool checkLoadFromCommand = false;

	public static bool isDebugLevel = false;
	public static int DeviceScreenWidth = Screen.width;
	public static int DeviceScreenHeight = Screen.height;
	public static bool showServerPos = false;
	public static bool fullScreen = true;
	public static bool RecordSceneAssetList = true;
	public static bool text2DOutline = true;
	public static bool assetBackgroundLoad = true;
    public static bool checkRemoteCatalogChanged = true;

    public static bool autoLoginEnabled = true;
    public static bool autoLogin = false;
    public static int loginType = 0;

    public static bool maintainTimeCheckEnabled = true;

    public static int canvasDepthDelta = 500;

    public static string GetChannelName()
	{
        if (string.IsNullOrEmpty(mChannelName))
        {
            if (PlayerPrefs.HasKey("OverrideChannel"))
            {
                mChannelName = PlayerPrefs.GetString("OverrideChannel");
            }
            else
            {
                TextAsset channelAsset = Resources.Load<TextAsset>("channel");
                if (channelAsset != null)
                {
                    mChannelName = channelAsset.text;
                }
                else
                {
                    mChannelName = "debug";
                }
            }
        }
            
        return mChannelName;
    }

    public static string GetGameChannelName()
    {
        return clientSetting.channel;
    }

    public static void Clear()
	{
        mClientSetting = null;
    }

    #region CDN

    static List<string> LoadCDNList()
    {
        mCDNList.Clear();
        TextAsset cdnAsset = Resources.Load<TextAsset>("cdn");
        if (cdnAsset)
        {
            string[] lines = cdnAsset.text.Split('|');
            if (lines != null && lines.Length > 0)
            {
                foreach (var l in lines)
                {
                    mCDNList.Add(l.Trim());
                }
            }
        }

        if (mCDNList.Count == 0)
        {
            mCDNList.Add("https://assets-cdn.example/");
        }

        mCDN = mCDNList[0];
        return mCDNList;
    }

    public static string GetCDN()
    {
        if(mCDNList.Count == 0)
        {
            LoadCDNList();
        }
        return mCDN;
    }

    public static string GetLauncherCDN()
    {
        return GetCDN() + GetChannelName() + "/" + Util.GetVersion() + "/";
    }

    public static string GetAssetUrl()
    {
        return GetCDN() + GetGameChannelName() + "/pc/asset/";
    }

    // 内置包资源目录
    public static string GetPkgAssetUrl()
    {
        return Application.streamingAssetsPath + "/LocalAssets/";
    }

    #endregion

    #region 服务器列表加载

    public static async UniTask LoadClientSettingList(ConfigClientSettingList clientSettingList)
    {
        TextAsset ta = YooAssetHelper.LoadAssetByPath<TextAsset>("clientsetting").Item2;
        if (ta != null)
        {
            clientSettingList.LoadContent("clientsetting", ta.text);
        }
    }

    public static ConfigClientSetting clientSetting
    {
        get
        {
#if UNITY_EDITOR
            if(mClientSetting != null && mClientSetting.name != AppSetting.GetChannelName())
            {
                return mClientSettingList.FindClientSetting(AppSetting.GetChannelName());
            }
#endif
            return mClientSetting;
        }
    }

    public static async UniTask LoadClientSettingList()
    {
        await LoadClientSettingList(mClientSettingList);
        mClientSetting = mClientSettingList.FindClientSetting(AppSetting.GetChannelName());
    }
    #endregion

    public static string GetFileSystemNameRuntime()       //debug_1.0.59_FileSystem.dornevik
    {
        return GetChannelName() + "_" + Util.GetVersion() + "_" + "FileSystem" + ".dornevik";
    }

    public static string GetFileSystemNameMd5Runtime()    //debug_1.0.59_FileSystemMd5.dornevik
    {
        return GetChannelName() + "_" + Util.GetVersion() + "_" + "FileSystemMd5" + ".dornevik";
    }
}
