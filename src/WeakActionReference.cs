using System;
using System.Reflection;

namespace Velrano.CommonUtilities
{
    /// <summary>
    /// <see cref="Action"/>에 대한 <see cref="WeakReference"/> 클래스를 제공합니다.
    /// </summary>
    public class WeakActionReference
    {

        /// <summary>
        /// <see cref="Action"/>에 대한 <see cref="WeakReference"/> 초기화 클래스 생성자.
        /// </summary>
        /// <param name="action"></param>
        public WeakActionReference(Action action) : this(action.Target, action.Method)
        {

        }

        /// <summary>
        /// <see cref="Action"/>에 대한 <see cref="WeakReference"/> 초기화 클래스 생성자.
        /// </summary>
        /// <param name="target"></param>
        /// <param name="method"></param>
        protected WeakActionReference(object target, MethodInfo method)
        {
            // Only the target object is held weakly. A static method has no target and stays
            // alive.
            this.Reference = new WeakReference(target);
            this.MethodInfo = method;
        }


        /// <summary>
        /// 가져온 대상이 유효한 객체를 참조하는지 여부를 확인합니다.
        /// </summary>
        public bool IsAlive => this.MethodInfo.IsStatic || this.Reference.IsAlive;

        /// <summary>
        /// 대상에 해당하는 <see cref="WeakReference"/> 클래스를 가져옵니다.
        /// </summary>
        protected WeakReference Reference { get; }

        /// <summary>
        /// 대상에 해당하는 <see cref="MethodInfo"/> 클래스를 가져옵니다.
        /// </summary>
        protected MethodInfo MethodInfo { get; }

        /// <summary>
        /// 참조된 <see cref="Action"/>을 실행시킵니다.
        /// </summary>
        public void Execute()
        {
            // The target is read once and held, so it cannot be collected after the check.
            var target = this.Reference.Target;
            // A collected target is reported with a plain Exception that has no message.
            if (this.IsAlive == false)
                throw new Exception();

            // Exceptions thrown inside the method reach the caller wrapped in
            // TargetInvocationException.
            this.MethodInfo.Invoke(target, null);
        }
    }
}
