/*
 * A component holding an array of Unity object references in assetList.
 */
using UnityEngine;


namespace ALVELIA
{
    public class SceneAssetList:MonoBehaviour
    {
        public Object[] assetList;
    }
}
