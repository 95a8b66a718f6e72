using System.Security.Cryptography;

namespace DorroBex.Core.Cydenix;

/// <summary>The product's reset private key.</summary>
public static class CydenixResetKey
{
    /// <summary>
    /// 這個版本沒有可用的重置私鑰：回傳 null，呼叫端據此回報 ResetKeyUnavailable / ResetUnavailable。
    /// </summary>
    public static ECDsa? Load() => null;
}
