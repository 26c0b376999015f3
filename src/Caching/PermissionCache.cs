/*
 * Holds auth-item metadata in one named cache shared by the whole process, keyed by
 * AuthKey.ToKeyString(). The obsolete Get and Set read and write the same entries as GetAuthItem
 * and SetAuthItem.
 */
using System;
using System.Linq;
using VALRELIO.Runtime.Common.Cache;
using VALRELIO.Runtime.Metadata.Model.BizComponent;
using VALRELIO.Runtime.Metadata.Model.Entity;
using VALRELIO.Runtime.Common.Logging;


namespace VALRELIO.Auth.Permission.Caching
{
    /// <summary>
    /// 用于操作权限缓存的工具类
    /// </summary>
    public static class PermissionCache
    {
        private static ICache _permissionAuthCache;

        static PermissionCache()
        {
            // The static constructor runs once, so every caller shares this cache instance.
            _permissionAuthCache = CacheFactory.GetInstance("$__PermissionAuthCache_$");
        }

        [Obsolete("该方法使用的是旧的权限模型，不再维护。请改用GetAuthItem")]
        public static IBizAuthItemInfo Get(AuthKey key)
        {
            return (IBizAuthItemInfo)_permissionAuthCache.TryGet(key.ToKeyString());
        }

        [Obsolete("该方法使用的是旧的权限模型，不再维护。请改用SetAuthItem")]
        public static void Set(AuthKey key, IBizAuthItemInfo authItem)
        {
            _permissionAuthCache.Set(key.ToKeyString(), authItem);
        }

        public static bool Contains(AuthKey key)
        {
            // Only checks whether the key string is present; it does not read the stored value.
            return _permissionAuthCache.Contains(key.ToKeyString());
        }

        public static void SetAuthItem(AuthKey key, IBizAuthItemInfo authItem)
        {
            _permissionAuthCache.Set(key.ToKeyString(), authItem);
        }

        public static IBizAuthItemInfo GetAuthItem(AuthKey key)
        {
            // The stored object is cast back with a direct cast, so a non-item value under the key
            // throws InvalidCastException.
            return (IBizAuthItemInfo)_permissionAuthCache.TryGet(key.ToKeyString());
        }
    }

}
