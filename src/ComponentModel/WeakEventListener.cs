/*
 * Lets a subscriber receive events from a source through a shared event manager instead of
 * subscribing to the source directly. The constructor wraps ReceiveNotified in a receiver and
 * composes the object so that its EventManager import is filled. Start hands that receiver and the
 * source to the manager, and Stop takes it back. Events then reach ReceiveNotified, which raises
 * EventOccured and so every handler added with AddHandler. Dispose stops the listener.
 */
using System;
using System.ComponentModel.Composition;
using Design.Velrano.ComponentModal;

namespace Velrano.CommonUtilities.ComponentModel
{

    /// <summary>
    /// WeakEventManagerとのペアアセンブリで使用するイベントリスナーを表す
    /// </summary>
    /// <typeparam name="TSource">イベントを発生させるオブジェクト</typeparam>
    public class WeakEventListener<TSource, TEventArgs> : IWeakEventListener<TSource, TEventArgs>, IDisposable
         where TSource : class
         where TEventArgs : EventArgs
    {
        /// <summary>
        /// イベントを発生させるオブジェクト
        /// </summary>
        private readonly TSource source;

        /// <summary>
        /// イベントリスナー
        /// </summary>
        private readonly WeakEventReceiver<TEventArgs> weakEventReceiver;

        /// <summary>
        /// イベントマネージャー
        /// </summary>
        private IWeakEventManager<TSource, TEventArgs> eventManager;

        /// <summary>
        /// Starts with an empty handler so ReceiveNotified can invoke it before any AddHandler
        /// call. Handlers are only ever added here, never removed.
        /// </summary>
        private event EventHandler<TEventArgs> EventOccured = (sender, e) => { };

        private bool disposedValue;
        /// <summary>
        /// True between Start and Stop. It keeps the receiver from being added to the manager
        /// twice, or removed when it was never added.
        /// </summary>
        private bool isStart;

        /// <summary>
        /// Composition runs in this base constructor, before a derived constructor body. The
        /// manager is chosen by the contract type IWeakEventManager&lt;TSource, TEventArgs&gt;, so
        /// composition throws unless an exported manager matches both type arguments.
        /// </summary>
        protected WeakEventListener(TSource source)
        {
            this.source = source;
            // The receiver is kept in a field for the listener's whole life, so Stop removes the
            // same instance that Start added.
            this.weakEventReceiver = new WeakEventReceiver<TEventArgs>(this.ReceiveNotified);

            // コンポーネントコンナテーの引数はEventManagerのプロパティインポートで行う
            GlobalCompositionContainerManager.SatisfyImports(this);
        }

        /// <summary>
        /// 対応するプロバティ変更イベントを発生させるためのマネージャー
        /// </summary>
        /// <remarks>
        /// イベントマネージャーは子クラスのインプリメンテーションで作成されたこれを使うリスナーのクラスと
        /// ComponentModelの名前空間で作られているWeakEventManagerのインプリメンテーション
        /// 
        /// 
        /// 
        /// 
        /// でペアが一致しているものが使われる
        /// </remarks>
        [Import()]
        private IWeakEventManager<TSource, TEventArgs> EventManager
        {
            get
            {
                return this.eventManager;
            }
            set
            {
                this.eventManager = value;
            }
        }

        /// <summary>
        /// 変更通知を受ける時のイベントハンドラを追加します
        /// </summary>
        /// <param name="handler">登録するイベントハンドラー</param>
        public void AddHandler(EventHandler<TEventArgs> handler)
        {
            handler = handler ?? throw new ArgumentNullException(nameof(handler));
            this.EventOccured += handler;
        }


        /// <summary>
        /// 変更通知を受ける時のイベントハンドラを条件付きで追加します
        /// </summary>
        /// <param name="handler">登録するイベントハンドラー</param>
        /// <param name="whereFunc">イベント引数を使用した条件式</param>
        public void AddHandler(EventHandler<TEventArgs> handler, Func<TEventArgs, bool> whereFunc)
        {
            // The handler is wrapped together with its filter. The filter runs for every event,
            // and the handler runs only when the filter returns true.
            handler = handler ?? throw new ArgumentNullException(nameof(handler));
            whereFunc = whereFunc ?? throw new ArgumentNullException(nameof(whereFunc));

            this.EventOccured += (sender, eventArgs) =>
            {
                if (whereFunc.Invoke(eventArgs))
                {
                    handler?.Invoke(sender, eventArgs);
                }
            };
        }

        /// <summary>
        /// リスナーを開始します
        /// </summary>
        public void Start()
        {
            if (this.isStart)
            {
                return;
            }

            // Relies on the EventManager import that the constructor filled.
            this.eventManager.AddWeakReceiver(this.source, this.weakEventReceiver);
            this.isStart = true;
        }

        /// <summary>
        /// リスナーを終了します
        /// </summary>
        public void Stop()
        {
            if (!this.isStart)
            {
                return;
            }

            this.eventManager.RemoveWeakReceiver(this.source, this.weakEventReceiver);
            this.isStart = false;
        }

        #region IDisposable Support

        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Stop runs only on the disposing path. A call with disposing false just marks the
        /// listener disposed, and after either call any later Dispose does nothing.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!this.disposedValue)
            {
                if (disposing)
                {
                    this.Stop();
                }

                this.disposedValue = true;
            }
        }
        #endregion

        private void ReceiveNotified(object sender, TEventArgs eventArgs)
        {
            // Runs every added handler in the order they were added. An exception from one handler
            // stops the rest.
            this.EventOccured.Invoke(sender, eventArgs);
        }
    }
}
