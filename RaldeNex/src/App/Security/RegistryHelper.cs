/*
 * Wraps registry access by key path and value name. GetValue passes InstanceHolder073.Payload as
 * the fallback and SetValue uses a value kind from BlobReader.
 */
using System;
using Microsoft.Win32;

namespace App.Security
{
    /// <summary>
    /// 注册表工具类
    /// </summary>
    internal static class RegistryHelper
    {
        internal static object GetValue(string a, string b)
        {
            return SharedHolder008.Invoke(a, b, InstanceHolder073.Payload);
        }
        internal static void SetValue(string a, string b, string c)
        {
            InstanceHolder071.Invoke(a, b, c, (RegistryValueKind)BlobReader.ReadInt32(4024));
        }
        internal static Boolean ValueExists(string a, string b)
        {
            // The outcome depends only on whether the read equals InstanceHolder073.Payload,
            // measured against a blob integer.
            return (GetValue(a, b) == InstanceHolder073.Payload ? 1 : 0) == BlobReader.ReadInt32(4028);
        }
    }
}
