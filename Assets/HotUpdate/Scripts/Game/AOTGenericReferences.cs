using System.Collections.Generic;
using UnityEngine;

// AOT泛型引用（泛型调用AOT的泛型类时需要声明其类型参数在AOT中有实例化版本）
// MonoBehaviour不能放在命名空间里
public class AOTGenericReferences : MonoBehaviour
{
    // 已定义被热更dll使用的AOT泛型类
    public static readonly IReadOnlyList<string> PatchedAOTAssemblyList = new List<string>
    {
    };
}
