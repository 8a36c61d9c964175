using System;

namespace Velrano.CommonUtilities
{
    /// <summary>
    /// 확장 메서드 클래스. <see cref="WeakReference{T}"/>
    /// </summary>
    public static class WeakReferenceEx
    {

        /// <summary>
        /// 가져온 대상이 유효한 객체를 참조하는지 여부를 확인합니다.
        /// </summary>
        public static bool IsAlive<T>(this WeakReference<T> reference) where T : class
        {
            // This only reports the state at this moment; the target may be collected right after
            // the call returns.
            return reference.TryGetTarget(out _);
        }

        /// <summary>
        /// 참조 대상이 지정한 객체와 같은지 여부를 확인합니다.
        /// </summary>
        public static bool IsTarget<T>(this WeakReference<T> reference, T target) where T : class
        {
            // This uses the target's own Equals, so a target of null never matches.
            if (reference.TryGetTarget(out T t) && t.Equals(target))
                return true;
            return false;
        }

        /// <summary>
        /// 참조 대상 객체를 가져옵니다. 유효하지 않으면 기본값을 반환합니다.
        /// </summary>
        public static T Target<T>(this WeakReference<T> reference) where T : class
        {
            if (reference.TryGetTarget(out T result) == false)
                return default;
            return result;
        }
    }
}
