/*
 * Holds one row of the clientsetting table: a channel's build identifiers, version and the URLs of
 * account, policy, announcement and support pages.
 */
using ALVELIA;

public class ConfigClientSetting : ConfigRowAutoParse
{
    public bool isRelease = false;

    /// <summary>
    /// FindClientSetting compares this with AppSetting.GetChannelName to pick the active row.
    /// </summary>
    public string name = "debug";
    public string serverName = "debug";
    public string desc = "";
    /// <summary>
    /// AppSetting.GetGameChannelName returns this, and GetAssetUrl places it in the asset path as
    /// &lt;cdn&gt;&lt;channel&gt;/pc/asset/.
    /// </summary>
    public string channel = "";
    public EPlatform device = EPlatform.android;
    public bool gmCmdEnabled = true;
    public string cdn = "";
    public string bundleID = "";
    public string version = "1.0.1";
    public string productName = "";
    public string appWebUrl = "";
    public string miniGameDownloadUrl = "";
    public string miniGameBundleID = "";
    public string agent = "";
    public string loginPanel = "Default";
    public string sdk = "";
    public int sdkDebugMode = -1;
    public bool newPlayerEnabled = true;
    public StringList paymentMethod = new StringList();
    public string privacyPolicyUrl = "";
    public string userAgreementUrl = "";
    public string thirdPartyShareListUrl = "";
    public string announcementUrl = "";
    public string entryUrl = "";
    public string byInterfaceUrl = "";
    public string registerAccountUrl = "";
    public string registerVerificationCodeUrl = "";
    public string changePwdUrl = "";
    public string changePwdMsgUrl = "";
    public string resetPwdUrl = "";
    public string resetPwdMsgUrl = "";
    public string bindAccountUrl = "";
    public string bindAccountMsgUrl = "";
    public string cancelBindAccountUrl = "";
    public string setSecondPwdUrl = "";
    public string customerServiceUrl = "";
    public string customerServiceKey = "";
}
