/*
 * Accepts TCP clients on a fixed endpoint and serves each connection on its own loop. Each read is
 * handed to the response maker, and any reply it makes is written back. Events report connections,
 * received data, sent replies, disconnects and errors. StartListening starts the accept loop.
 * StopListening cancels one shared token, whose callbacks stop the listener and close every open
 * client, and then waits for the accept loop to end. Dispose runs StopListening once.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;

namespace Velrano.CommonUtilities.Net.Socket
{
    /// <summary>
    /// Asynchronous tcp listener.
    /// </summary>
    public class AsyncnousTcpListener<T> : IDisposable
        where T : ISocketResponseMaker
    {
        /// <summary>
        /// The number of reads allowed in one ReceiveAndSendAsync call without the response maker
        /// producing a reply. After the 200th such read it throws, and ListenAsync then reports the
        /// error and closes the connection.
        /// </summary>
        private const int MaxLoopCount = 200;
        private readonly TcpListener tcpListener;
        /// <summary>
        /// Created anew by each StartListening call and cleared by StopListening. Its token is also
        /// passed to every client loop.
        /// </summary>
        private CancellationTokenSource listenerCancellationTokenSource;
        /// <summary>
        /// The accept loop task. It is null before the first start and after stopping, and both
        /// IsRunning and StopListening check it.
        /// </summary>
        private Task listenerTask;

        private bool disposed;


        /// <summary>
        /// Connectedイベント。
        /// 接続確立ごとに通知される。
        /// </summary>
        public event EventHandler<ConnectedEventArgs> OnConnected = (sender, e) => { };

        /// <summary>
        /// Disconnectedイベント。
        /// 切断検知ごとに通知される。
        /// </summary>
        public event EventHandler<DisconnectedEventArgs> OnDisconnected = (sender, e) => { };
        public event EventHandler<DataReceivedEventArgs> OnReceived = (sender, e) => { };
        public event EventHandler<SentDataEventArgs> SentData = (sender, e) => { };
        public event EventHandler<ExceptionEventArgs> OnCommunicationError = (sender, e) => { };

        /// <summary>
        /// Initializes a new instance of <see cref="AsyncnousTcpListener{T}" />.
        /// </summary>
        public AsyncnousTcpListener(IPEndPoint serverEndPoint, T responseMaker)
        {
            this.LocalEndPoint = serverEndPoint;
            this.ResponseMaker = responseMaker;
            // The TcpListener is only constructed here. It binds in Start inside StartListening,
            // so an endpoint that is already in use fails there.
            this.tcpListener = new TcpListener(this.LocalEndPoint);
        }

        ~AsyncnousTcpListener()
        {
            this.Dispose(false);
        }

        public IPEndPoint LocalEndPoint { get; }

        public T ResponseMaker { get; }
        /// <summary>
        /// True only while the accept loop task exists and has not completed. A loop that has ended
        /// counts as stopped even before StopListening clears it.
        /// </summary>
        public bool IsRunning => this.listenerTask != null && !this.listenerTask.IsCompleted;

        /// <summary>
        /// Dispose memory resource.
        /// </summary>
        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Start async socke receive.
        /// </summary>
        public void StartListening()
        {
            // A second start is refused while the loop runs. After the loop ends or is stopped, a
            // new start creates a fresh token source.
            if (this.IsRunning)
            {
                throw new Exception("Server is already runnning.");
            }

            this.listenerCancellationTokenSource = new CancellationTokenSource();
            // The callback stops the TcpListener, which makes a pending AcceptTcpClientAsync fail.
            // Because cancellation has been requested by then, that failure skips the catch filter
            // below and ends the task.
            this.listenerCancellationTokenSource.Token.Register(
                () =>
                {
                    try
                    {
                        this.tcpListener.Stop();
                    }
                    catch
                    {
                        // do nothing.
                    }
                });
            // Start runs before the loop task is created, so the port is bound by the time
            // StartListening returns.
            this.tcpListener.Start();
            // Only the failure caused by Stop ends the task. A failed accept or a throwing
            // OnConnected handler is reported, drops that client, and the loop goes on.
            this.listenerTask = Task.Run(async () =>
            {
                while (true)
                {
                    this.listenerCancellationTokenSource.Token.ThrowIfCancellationRequested();

                    TcpClient client = null;
                    try
                    {
                        client = await this.tcpListener.AcceptTcpClientAsync().ConfigureAwait(false);
                        // Sockets accepted over TCP have IPEndPoint endpoints, so these casts
                        // hold. LocalEndPoint is the server side and RemoteEndPoint is the
                        // client's address and port.
                        var connectedEventArgs = new ConnectedEventArgs((IPEndPoint)client.Client.LocalEndPoint, (IPEndPoint)client.Client.RemoteEndPoint);
                        // connectedの実態を接続側のポートに変更（localEndPoint.Portは可変でないので...）。
                        this.OnConnected(this, connectedEventArgs);
                        // Note: 接続元クライアント毎に応答を投げる。
                        this.ListenAsync(client, this.listenerCancellationTokenSource.Token).ConfigureAwait(false);
                    }
                    catch (Exception e) when (!this.listenerCancellationTokenSource.Token.IsCancellationRequested)
                    {
                        // A client accepted before the failure, for example one whose OnConnected
                        // handler threw, is closed here. This keeps a connection from staying open
                        // with no reader.
                        if (client != null)
                            this.SafeDisposeClient(client);
                        this.OnCommunicationError(this, new ExceptionEventArgs(e));
                    }
                }
            }, this.listenerCancellationTokenSource.Token);
        }

        /// <summary>
        /// Stop blocking receive.
        /// </summary>
        public void StopListening()
        {
            // A loop that has ended on its own is still cleaned up, so its port is freed.
            if (this.listenerTask == null)
            {
                return;
            }

            // Cancel runs the registered callbacks: the listener is stopped, and every client
            // registered in ListenAsync is closed.
            this.listenerCancellationTokenSource.Cancel();
            try
            {
                // The loop's cancellation comes back as an AggregateException, which is caught
                // below. The finally block clears the fields so that IsRunning is false and
                // StartListening can run again.
                this.listenerTask.Wait();
            }
            catch (TaskCanceledException)
            {
                // do nothing.
            }
            catch (OperationCanceledException)
            {
                // do nothing.
            }
            catch (AggregateException)
            {
                // do nothing.
            }
            finally
            {
                this.listenerCancellationTokenSource.Dispose();
                this.listenerCancellationTokenSource = null;
                this.listenerTask = null;
            }
        }

        /// <summary>
        /// Serves one client until it disconnects, fails, or the token is cancelled. The accept
        /// loop does not await this method, so several clients are served at the same time.
        /// </summary>
        private async Task ListenAsync(TcpClient client, CancellationToken token = default)
        {
            var stream = client.GetStream();
            IPEndPoint remoteEndPoint = (IPEndPoint)client.Client.RemoteEndPoint;
            // Cancelling the listener's token closes every open client, which aborts any read that
            // is still pending.
            // The registration is released once the connection ends, so a closed client is not
            // held until the listener stops.
            var registration = token.Register(
                () =>
                {
                    SafeDisposeClient(client);
                });

            // Each pass handles one request. ReceiveAndSendAsync returns false after sending a
            // reply, so the loop goes on to the next request, and it returns true when the peer
            // has closed.
            await Task.Run(async () =>
            {
                bool disconnected = false;
                while (!disconnected)
                {
                    token.ThrowIfCancellationRequested();

                    try
                    {
                        disconnected = await this.ReceiveAndSendAsync(stream, remoteEndPoint, token).ConfigureAwait(false);
                    }
                    catch (Exception e) when (!(e is OperationCanceledException))
                    {
                        // A read error, a throwing response maker or the read limit is reported
                        // here and ends only this connection. Cancellation skips the report and
                        // leaves the loop by exception.
                        this.OnCommunicationError(this, new ExceptionEventArgs(e));
                        break;
                    }

                    await Task.Delay(0).ConfigureAwait(false);
                }
                // Closes the client after a normal or failed ending. On cancellation the token
                // callback has already closed it.
                this.SafeDisposeClient(client);
            }, token).ConfigureAwait(false);
            registration.Dispose();
        }
        /// <summary>
        /// Returns true when the peer closed the stream and false once one reply has been written.
        /// Reads that produce no reply are retried, up to MaxLoopCount times.
        /// </summary>
        private async Task<bool> ReceiveAndSendAsync(NetworkStream stream, IPEndPoint remoteEndPoint, CancellationToken token = default)
        {
            return await Task.Run(async () =>
            {
                int loopCount = 0;
                while (loopCount < MaxLoopCount)
                {
                    token.ThrowIfCancellationRequested();

                    byte[] buffer = new byte[1024];
                    // NetworkStream.ReadAsync returns up to 1024 bytes here, and returns 0 only
                    // when the peer has shut down its side, which is treated as a disconnect.
                    int byteCount = await stream.ReadAsync(buffer, 0, buffer.Length, token).ConfigureAwait(false);
                    if (byteCount == 0)
                    {
                        // disposedエラー（ObjectDisposedException）回避
                        try
                        {
                            // Exceptions from the handler are swallowed, so a failing
                            // OnDisconnected handler can't turn a clean close into a reported
                            // error.
                            this.OnDisconnected(this, new DisconnectedEventArgs(remoteEndPoint));
                        }
                        catch
                        {
                            // do nothing.
                        }
                        return true;
                    }
                    // Copies only the bytes that were read. For example, a 10-byte read yields a
                    // 10-element array rather than the whole 1024-byte buffer.
                    byte[] receivedBuffer = buffer.Take(byteCount).ToArray();
                    
                    // disposedエラー（ObjectDisposedException）回避
                    try
                    {
                        this.OnReceived(this, new DataReceivedEventArgs(remoteEndPoint, receivedBuffer));
                    }
                    catch
                    {
                        // do nothing.
                    }

                    // When MakeResponse returns false, nothing is sent and the loop reads again. A
                    // request can therefore span several reads, each passed to the response maker
                    // on its own rather than joined together.
                    if (this.ResponseMaker.MakeResponse(remoteEndPoint, receivedBuffer, out byte[] response))
                    {
                        // 1つの要求に対し、1つの応答を返す。
                        // returnでないのは、返却する応答の取得に非同期の仕組みを使っており、待たなければ送れないから。
                        // よって、応答を返し終えるまで待ち、
                        // 応答を返し終わったら、返してあげなければならない。
                        await stream.WriteAsync(response, 0, response.Length, token).ConfigureAwait(false);

                        // disposedエラー（ObjectDisposedException）回避
                        try
                        {
                            this.SentData(this, new SentDataEventArgs(remoteEndPoint, response));
                        }
                        catch
                        {
                            // do nothing.
                        }
                        // One reply ends this call. ListenAsync then starts a fresh call with its
                        // own read count.
                        return false;
                    }
                    response = null;

                    loopCount++;
                }

                // Reached after MaxLoopCount reads without a reply. ListenAsync reports this
                // exception and then closes the client.
                throw new Exception("最大ループ回数をオーバー");
            }, token).ConfigureAwait(false);
        }

        /// <summary>
        /// Close and Dispose are tried separately, and every exception is swallowed. This lets it
        /// run on a client that the token callback has already closed.
        /// </summary>
        private void SafeDisposeClient(TcpClient client)
        {
            try
            {
                client.Close();
            }
            catch
            {
                // do nothing.
            }

            try
            {
                client.Dispose();
            }
            catch
            {
                // do nothing.
            }
        }

        /// <summary>
        /// Dispose memory resource.
        /// </summary>
        /// <param name="disposing"><see langword="true" /> to release both managed and unmanaged resources; <see langword="false" /> to release only unmanaged resources.</param>
        private void Dispose(bool disposing)
        {
            // The first dispose, including one from the finalizer, runs StopListening. The flag
            // makes every later call return at once.
            if (this.disposed)
            {
                return;
            }

            this.StopListening();

            this.disposed = true;
        }
    }
}
