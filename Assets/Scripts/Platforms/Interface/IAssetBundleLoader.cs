using UnityEngine;
/// <summary>
/// Receives the outcome of a bundle download requested with this callback.
/// </summary>
public interface IAssetBundleLoader
{
    

    /// <summary>
    /// 资源包加载成功
    /// </summary>
    /// <param name="ab"></param>
    void OnSuccess(AssetBundleFileInfo ab);


    /// <summary>
    /// 资源包加载失败
    /// </summary>
    /// <param name="ab"></param>
    void OnFailed(AssetBundleFileInfo ab);
}
