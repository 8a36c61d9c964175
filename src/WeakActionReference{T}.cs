using System;
using System.Reflection;

namespace Velrano.CommonUtilities
{
    /// <summary>
    /// <see cref="Action"/>에 대한 <see cref="WeakReference"/> 클래스를 제공합니다.
    /// </summary>
    public class WeakActionReference<T> : WeakActionReference
    {
        /// <summary>
        /// <see cref="Action"/>에 대한 <see cref="WeakReference"/> 초기화 클래스 생성자.
        /// </summary>
        /// <param name="action"></param>
        public WeakActionReference(Action<T> action) : base(action.Target, action.Method)
        {

        }

        /// <summary>
        /// 참조된 <see cref="Action"/>을 실행시킵니다.
        /// </summary>
        public void Execute(T parameter)
        {
            // As in the base class, the target is read once and the call throws once it has been
            // collected.
            var target = this.Reference.Target;
            if (this.IsAlive == false)
                throw new Exception();
            // The parameter is boxed into an argument array for the reflection call.
            this.MethodInfo.Invoke(target, new object[] { parameter });
        }
    }
}
