/*
 * Runs a UDP server on a fixed local endpoint. Each received datagram is reported through
 * OnReceived and passed to the response maker. When the maker yields data, that data is sent back
 * to the sender and reported through SentData. StartListening binds a new UdpClient and starts the
 * loop in ReceiveAndSendAsync on a background task. StopListening cancels the token, whose
 * registration closes the client, and waits for the loop to end.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;

namespace Velrano.CommonUtilities.Net.Socket
{
    public class AsyncnousUdpListener<T> : IDisposable where T : ISocketResponseMaker
    {
        private const int MaxLoopCount = 200;
        private System.Net.Sockets.UdpClient udpClient;
        private CancellationTokenSource listenerCancellationTokenSource;
        private Task listenerTask;
        private bool disposed;

        public AsyncnousUdpListener(IPEndPoint serverEndPoint, T responseMaker)
        {
            LocalEndPoint = serverEndPoint;
            this.ResponseMaker = responseMaker;
            // Binding already happens here, so the endpoint is in use from construction on, even
            // before StartListening.
            this.udpClient = new System.Net.Sockets.UdpClient(serverEndPoint);
        }

        /// <summary>
        /// サーバーのエンドポイント
        /// </summary>
        public IPEndPoint LocalEndPoint { get; }

        /// <summary>
        /// レスポンスメーカー
        /// </summary>
        public T ResponseMaker { get; }

        /// <summary>
        /// Udp 通信を聞いているか
        /// </summary>
        public bool IsRunning => this.listenerTask != null && !this.listenerTask.IsCompleted;

        /// <summary>
        /// Dispose デストラクタ
        /// </summary>
        ~AsyncnousUdpListener()
        {
            this.Dispose(false);
        }

        /// <summary>
        /// Udp のデータの受信処理を開始します。
        /// </summary>
        public void StartListening()
        {
            if (this.IsRunning)
            {
                throw new Exception("Server is already runnning.");
            }

            // 前回が中断されている可能性もあるので，一度クローズを試みる。
            this.SafeCloseClient();

            // A new client is bound on each start, because the previous one, from the last run or
            // from the constructor, was closed just before. Closing it first frees the endpoint
            // for this bind.
            this.udpClient = new System.Net.Sockets.UdpClient(this.LocalEndPoint);
            this.listenerCancellationTokenSource = new CancellationTokenSource();
            // Closing the client on cancellation ends any receive or send still pending inside it.
            // The polling extensions below only stop waiting; they do not stop the operation.
            this.listenerCancellationTokenSource.Token.Register(() =>
            {
                this.SafeCloseClient();
            });
            // Not awaited. The returned task is kept so that IsRunning and StopListening can track
            // the loop.
            this.listenerTask = this.ReceiveAndSendAsync(this.listenerCancellationTokenSource.Token);
        }

        /// <summary>
        /// Udp の待ち受けを中断します。
        /// </summary>
        public void StopListening()
        {
            // Does nothing when the loop was never started or has already ended.
            if (!this.IsRunning) { return; }

            this.listenerCancellationTokenSource.Cancel();
            try
            {
                // Waits until the loop ends. The cancellation exceptions it ends with are
                // swallowed, as is any AggregateException, so StopListening returns normally.
                this.listenerTask.Wait();
            }
            catch (TaskCanceledException) { }
            catch (OperationCanceledException) { }
            catch (AggregateException) { }
            finally
            {
                this.listenerCancellationTokenSource.Dispose();
                this.listenerTask.Dispose();

                // Clearing both makes IsRunning false and lets StartListening run again.
                this.listenerCancellationTokenSource = null;
                this.listenerTask = null;
            }
        }

        /// <summary>
        /// 通信を受けた時に発生します。
        /// </summary>
        public event EventHandler<DataReceivedEventArgs> OnReceived = (sender, e) => { };

        /// <summary>
        /// 送信完了時に発生します。
        /// </summary>
        public event EventHandler<SentDataEventArgs> SentData
            = (sender, e) => { };

        /// <summary>
        /// 通信エラー時に発生します。
        /// </summary>
        public event EventHandler<ExceptionEventArgs> OnCommunicationError
            = (sender, e) => { };

        private async Task ReceiveAndSendAsync(CancellationToken token = default)
        {
            // Task.Run with the token does not start the loop at all if the token is already
            // cancelled.
            await Task.Run(async () =>
            {
                while (true)
                {
                    // A fresh 2048-byte buffer is used for each datagram. A 100-byte datagram is
                    // copied into it and then cut back to a 100-byte array. A datagram longer than
                    // 2048 bytes makes CopyTo throw, and that is reported as a communication
                    // error.
                    var buf = new byte[2048];
                    // Checked at the top of every iteration. This exception is raised outside the
                    // try, so it ends the loop instead of being reported.
                    token.ThrowIfCancellationRequested();
                    IPEndPoint remote = null;
                    try
                    {
                        var received = await this.udpClient.ReceiveAsync(token).ConfigureAwait(false);
                        received.Buffer.CopyTo(buf, 0);
                        remote = received.RemoteEndPoint;

                        var takedBuf = buf.Take(received.Buffer.Length).ToArray();


                        try
                        {
                            // Exceptions from OnReceived subscribers are swallowed, so a
                            // subscriber cannot stop the server.
                            this.OnReceived?.Invoke(this, new DataReceivedEventArgs(remote, takedBuf));
                        }
                        catch
                        {
                            // ignore
                        }

                        // 応答
                        // A false return means this datagram gets no reply.
                        if (!this.ResponseMaker.MakeResponse(remote, takedBuf, out var responseData))
                        {
                            continue;
                        }

                        // The reply goes to the endpoint the datagram came from.
                        await this.udpClient.SendAsync(remote, responseData, token).ConfigureAwait(false);

                        // 応答を送信完了時の通知
                        try
                        {
                            this.SentData.Invoke(this, new SentDataEventArgs(remote, responseData));
                        }
                        catch
                        {
                            // ignore
                        }
                    }
                    catch (Exception ex) when (!token.IsCancellationRequested)
                    {
                        // A failure in one iteration is reported and the loop continues; remote is
                        // still null if the error came before a datagram arrived. The failure
                        // caused by StopListening is not reported and ends the loop.
                        try
                        {
                            this.OnCommunicationError?.Invoke(this,
                                new ExceptionEventArgs(remote, false, ex));
                        }
                        catch
                        {
                            // ignore
                        }
                    }
                }

            }, token).ConfigureAwait(false);
        }

        private void Dispose(bool disposing)
        {
            if (this.disposed)
            {
                return;
            }

            // Runs on the finalizer path too, where disposing is false. The client bound in the
            // constructor is closed as well, in case the listener was never started.
            this.StopListening();
            this.SafeCloseClient();

            this.disposed = true;
        }

        /// <summary>
        /// 例外を発生させずにクライアントを
        /// 閉じる。
        /// </summary>
        private void SafeCloseClient()
        {
            try
            {
                this.udpClient.Close();
            }
            catch
            {
                /* ignore */
            }
        }

        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }
    }

    public static class UdpClientExt
    {
        public static async Task<System.Net.Sockets.UdpReceiveResult> ReceiveAsync(
            this System.Net.Sockets.UdpClient client, CancellationToken token = default)
        {
            // The receive starts at once. The token only ends the wait below; the receive itself
            // stays pending until data arrives or the client is closed.
            var receiver = client.ReceiveAsync();
          

            return await Task.Run(async () =>
            {
                while (true)
                {
                    token.ThrowIfCancellationRequested();
                    if (receiver.IsCompleted)
                    {
                        break;
                    }
                    // Polls every 10 ms, so cancellation, or a datagram that has arrived, is
                    // noticed within about 10 ms plus scheduling delay.
                    await Task.Delay(10).ConfigureAwait(false);
                }

                // Awaiting the completed task returns its result or rethrows its exception, such
                // as the one raised when the client is closed.
                return await receiver.ConfigureAwait(false);
            }, token).ConfigureAwait(false);
        }

        public static async Task<int> SendAsync(
            this System.Net.Sockets.UdpClient client, IPEndPoint remoteEndPoint, byte[] data, CancellationToken token = default)
        {
            // As with receiving, the send starts before the wait, and the token does not stop it.
            var sender = client.SendAsync(data, data.Length, remoteEndPoint);
            return await Task.Run(async () =>
            {
                while (true)
                {
                    token.ThrowIfCancellationRequested();
                    if (sender.IsCompleted)
                    {
                        break;
                    }
                    await Task.Delay(10).ConfigureAwait(false);
                }
                
                return await sender.ConfigureAwait(false);
            }, token).ConfigureAwait(false);
        }
    }
}
