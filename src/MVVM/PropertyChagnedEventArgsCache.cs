/*
 * Hands out one PropertyChangedEventArgs per property name from a MemoryCache, so repeated
 * notifications for the same name reuse the same object while it stays cached. Entries expire
 * after going unused for the sliding expiration held in policy. Expiration reads and replaces that
 * policy through ExclusingActionHelper.
 */
using System;
using System.ComponentModel;
using System.Runtime.Caching;

namespace Velrano.CommonUtilities.MVVM
{
    /// <summary>
    /// プロパティ変更通知イベントの引数をキャッシュから払い出すクラス
    /// </summary>
    public static class PropertyChagnedEventArgsCache
    {
        /// <summary>
        /// 有効期限のデフォルト値
        /// </summary>
        public static readonly TimeSpan DefaultExpiration = TimeSpan.FromMinutes(10);

        private static readonly MemoryCache Cache
            = new MemoryCache(typeof(PropertyChagnedEventArgsCache).FullName, null);

        private static readonly ExclusingActionHelper ExclusingActionHelper = new ExclusingActionHelper();

        /// <summary>
        /// Replaced as a whole by the Expiration setter. Entries already cached keep the policy
        /// they were added with, and only later entries use the new one.
        /// </summary>
        private static CacheItemPolicy policy = new CacheItemPolicy()
        {
            SlidingExpiration = DefaultExpiration
        };

        /// <summary>
        /// キャッシュの有効期限
        /// </summary>
        public static TimeSpan Expiration
        {
            get
            {
                TimeSpan expiration = TimeSpan.Zero;
                ExclusingActionHelper.LockForRead(() =>
                {
                    expiration = policy.SlidingExpiration;
                });

                return expiration;
            }
            set
            {
                ExclusingActionHelper.LockForWrite(() =>
                {
                    policy = new CacheItemPolicy()
                    {
                        SlidingExpiration = value
                    };
                });
            }
        }

        /// <summary>
        ///　プロパティ名から有効なプロパティ変更イベント引数を払い出します
        /// </summary>
        /// <param name="propertyName">プロパティ名</param>
        /// <returns> プロパティ名に対応したプロパティ変更通知イベントの引数</returns>
        public static PropertyChangedEventArgs GetEventArgs(string propertyName)
        {
            PropertyChangedEventArgs args = null;

            // The lookup and the insert run inside one LockForWrite call, so two threads asking
            // for a new name get the same instance. With a 10-minute expiration, an entry used
            // every few minutes stays cached. One left unused for 10 minutes is removed and
            // recreated on the next call.
            ExclusingActionHelper.LockForWrite(() =>
            {
                args = Cache[propertyName] as PropertyChangedEventArgs;
                if (args == null)
                {
                    args = new PropertyChangedEventArgs(propertyName);
                    Cache.Set(propertyName, args, policy);
                }

            });

            return args;
        }
    }
}
