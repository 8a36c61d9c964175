using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Velrano.CommonUtilities
{
    /// <summary>
    /// 약한 참조되는 <see cref="Object"/>로 획득하는 <see cref="ICollection{Object}"/> 기능을 제공합니다.
    /// </summary>
    public class WeakCollection : ICollection<object>
    {

        /// <summary>
        /// Dead references stay in this list until Purge or Remove removes them.
        /// </summary>
        private readonly List<WeakReference> list = new List<WeakReference>();


        /// <summary>
        /// 이 <see cref="WeakCollection"/> 내 목록과 항목 수를 가져옵니다.
        /// </summary>
        public int Count => this.list.Count;

        /// <summary>
        /// <see cref="WeakCollection"/>의 읽기 전용 여부가 고려되지 않음.
        /// 항상 <code>false</code>를 반환함.
        /// </summary>
        public bool IsReadOnly => false;

        /// <summary>
        /// 이 <see cref="WeakCollection"/> 내 목록에 약한 참조되는 객체를 추가합니다.
        /// </summary>
        /// <param name="item">이 <see cref="WeakCollection"/> 스택에 추가할 객체.</param>
        public void Add(object item)
        {
            this.list.Add(new WeakReference(item));
        }

        /// <summary>
        /// 이 <see cref="WeakCollection"/> 내 목록을 지웁니다.
        /// </summary>
        public void Clear()
        {
            this.list.Clear();
        }

        /// <summary>
        /// 특정한 값을 가진 항목을 <see cref="WeakCollection"/>에서 검색합니다.
        /// </summary>
        /// <param name="item"><see cref="WeakCollection"/>에서 검색할 객체.</param>
        /// <returns>값이 발견되면 true; 그렇지 않으면 false.</returns>
        public bool Contains(object item)
        {
            return this.GetTargets().Contains(item);
        }

        /// <summary>
        /// 대상이 된 개체를 array에 복사합니다.
        /// </summary>
        /// <param name="array">복사된 대상을 붙여넣기할 객체.</param>
        /// <param name="arrayIndex">array의 복사를 시작할 인덱스.</param>
        public void CopyTo(object[] array, int arrayIndex)
        {
            // Only live targets are copied, so fewer than Count elements may be written.
            this.GetTargets().ToList().CopyTo(array, arrayIndex);
        }

        /// <summary>
        /// 이 <see cref="WeakCollection"/>에 있는 항목을 제거합니다.
        /// </summary>
        /// <param name="item">이 <see cref="WeakCollection"/>에서 제거할 객체.</param>
        /// <returns>item이 successfully로 제거되면 true이고, 그렇지 않으면 false입니다. 또한 원래 스택에서 item을 찾지 못했을 때에도 이 메서드에서 false를 반환합니다.</returns>
        public bool Remove(object item)
        {
            // The loop returns right after Remove, so modifying the list during foreach never
            // reaches the next iteration. Only the first match is removed; null matches nothing,
            // as in Contains, so a dead reference is not taken for it.
            foreach (WeakReference r in this.list)
            {
                if (item != null && object.Equals(item, GetTarget(r)) == true)
                {
                    this.list.Remove(r);
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// 대상이 된 개체를 인덱스 위치별로 가져옵니다.
        /// </summary>
        /// <returns>대상에 해당하는 열거형을 반환합니다.</returns>
        public IEnumerator<object> GetEnumerator()
        {
            // A snapshot list is taken, so a collection that happens during enumeration cannot
            // change the items already handed out.
            return this.GetTargets().ToList().GetEnumerator();
        }

        /// <summary>
        /// 현재 메모리에 해제되어있는 <see cref="WeakReference"/>를 제거합니다.
        /// </summary>
        public void Purge()
        {
            // A reference that is null or dead counts as collected and is removed.
            this.list.RemoveAll(r => GetTarget(r) == null);
        }

        /// <summary>
        /// 대상이 된 개체를 인덱스 위치별로 가져옵니다.
        /// </summary>
        /// <returns>대상에 해당하는 열거형을 반환합니다.</returns>
        IEnumerator IEnumerable.GetEnumerator()
        {
            return this.GetTargets().ToList().GetEnumerator();
        }

        /// <summary>
        /// <see cref="WeakReference.Target"/> 객체를 가져옵니다.
        /// </summary>
        /// <param name="reference"></param>
        /// <returns>유효하면 <see cref="WeakReference.Target"/>를 반환하고, 유효하지 않으면 <see cref="null"/>을 반환합니다.</returns>
        private static object GetTarget(WeakReference reference)
        {
            if (reference != null)
                return reference.Target;

            return null;
        }

        /// <summary>
        /// 대상에 해당하는 <see cref="IEnumerable{Object}"/>을 가져옵니다.
        /// </summary>
        /// <returns>대상이 된 객체를 반환합니다.</returns>
        private IEnumerable<object> GetTargets()
        {
            return this.list.Select(r => GetTarget(r)).Where(t => t != null);
        }

    }
}
