namespace Velrano.CommonUtilities.MVVM
{
    /// <summary>
    /// ビューモデル間でやりとりするメッセージ
    /// </summary>
    public class Message
    {
        /// <summary>
        /// メッセージの送信者
        /// </summary>
        public object Sender { get; protected set; }

        /// <summary>
        /// Message クラスの新しいインスタンスを初期化します
        /// </summary>
        public Message()
        {

        }

        /// <summary>
        /// Message クラスの新しいインスタンスを初期化します
        /// </summary>
        /// <param name="sender">メッセージの送信者</param>
        public Message(object sender)
        {
            // With the parameterless constructor Sender stays null unless a derived type sets it.
            this.Sender = sender;
        }
    }
}
