using System;
using System.Net;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Threading.Tasks;

namespace Velrano.CommonUtilities.Net
{
    /// <summary>
    /// <see cref="https://docs.microsoft.com/ja-jp/archive/msdn-magazine/2012/june/async-await-using-await-in-c-as-it-was-meant-to-be-used"/>
    /// <see cref="https://stackoverflow.com/questions/22730331/httplistener-lets-me-listen-to-localhost-why-not-to-outside-ip"/>
    /// <see cref="https://stackoverflow.com/questions/4755936/client-says-to-remote-certificate-is-invalid-according-to-the-validation-proced"/>
    /// Note: !!Administrator Privilege Required!! Register with below command.
    /// netsh http add urlacl url=http://203.0.113.10:8000/ user=Domain\user
    /// <see cref="https://learn.microsoft.com/ja-jp/windows-server/administration/windows-commands/netsh-firewall"/>
    /// netsh advfirewall firewall add rule name="SetAlarmSystemAccessControlAllowOrigin" dir=in action=allow protocol=TCP localport=45678
    /// </summary>
    public class AsyncnousHttpListener<T> : IDisposable
        where T : IHttpResponseSetter
    {
        /// <summary>
        /// リクエストを受けた時のイベント
        /// </summary>
        public event EventHandler<HttpRequestedEventArgs> OnRequested = (sender, e) => { };
        /// <summary>
        /// Raised when an OnRequested handler or the responder throws something other than a
        /// cancellation, and when waiting for a request fails while the listener runs.
        /// </summary>
        public event EventHandler<ExceptionEventArgs> OnCommunicationError = (sender, e) => { };

        private readonly HttpListener httpListener;
        private readonly Uri[] prefixes;
        private CancellationTokenSource listenerCancellationTokenSource;
        private Task listenerTask;

        private bool disposed;

        /// <summary>
        /// Each prefix is registered by its AbsoluteUri, so the Uri must carry the scheme, host,
        /// port and trailing slash that HttpListener expects.
        /// </summary>
        public AsyncnousHttpListener(Uri[] prefixes, T responseSetter)
        {
            this.httpListener = new HttpListener();
            this.httpListener.Prefixes.Clear();
            this.prefixes = prefixes;
            foreach (var prefix in prefixes)
            {
                this.httpListener.Prefixes.Add(prefix.AbsoluteUri);
            }
            this.ResponseSetter = responseSetter;
        }

        ~AsyncnousHttpListener()
        {
            this.Dispose(false);
        }


        /// <summary>
        /// All three conditions matter: the listener may have been stopped by cancellation while
        /// the task is still finishing, or the task may have ended while the listener still reports
        /// listening.
        /// </summary>
        public bool IsRunning => this.httpListener.IsListening && this.listenerTask != null && !this.listenerTask.IsCompleted;

        public T ResponseSetter { get; }

        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }


        public void StartListening()
        {
            if (this.IsRunning)
            {
                throw new Exception("Server is already runnning.");
            }

            // A new token source is made on every start because StopListening disposes the
            // previous one.
            this.listenerCancellationTokenSource = new CancellationTokenSource();
            // Stopping the listener is what unblocks a pending GetContextAsync; cancelling the
            // token alone would not end the wait.
            this.listenerCancellationTokenSource.Token.Register(() =>
            {
                try
                {
                    this.httpListener.Stop();
                }
                catch (ObjectDisposedException)
                {
                    //do nothing.
                }
            });
            // Start must come before the loop, because GetContextAsync throws on a listener that
            // is not started.
            this.httpListener.Start();
            this.listenerTask = Task.Run(async () =>
            {
                // An error from a single request is reported, except the failure raised when Stop
                // aborts a pending wait. The loop then leaves only through the cancellation check
                // at its top.
                while (true)
                {
                    this.listenerCancellationTokenSource.Token.ThrowIfCancellationRequested();

                    try
                    {
                        await this.ListenAndSendResponse(this.listenerCancellationTokenSource.Token).ConfigureAwait(false);
                    }
                    catch (Exception e) when (!this.listenerCancellationTokenSource.Token.IsCancellationRequested)
                    {
                        this.ReportCommunicationError(e);
                    }
                    catch (Exception)
                    {
                        // do nothing.
                    }
                }
            }, this.listenerCancellationTokenSource.Token);
        }

        public void StopListening()
        {
            if (!this.IsRunning)
            {
                return;
            }

            // Cancel fires the registered Stop callback synchronously, so the pending accept fails
            // before Wait is reached.
            this.listenerCancellationTokenSource.Cancel();
            try
            {
                // The task ends in the Canceled state, which surfaces here wrapped in an
                // AggregateException.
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

        private async Task ListenAndSendResponse(CancellationToken token = default)
        {
            HttpListenerContext context = await this.httpListener.GetContextAsync().ConfigureAwait(false);
            var response = context.Response;
            try
            {
                // OnRequested is raised before the responder runs; an exception from either is
                // reported below.
                this.OnRequested(this, new HttpRequestedEventArgs(context.Request));

                // The response is passed by ref so the responder may replace it; whatever it holds
                // afterwards is the one that gets closed.
                await this.ResponseSetter.SetResponse(this.prefixes, context.Request, ref response, token).ConfigureAwait(false);
            }
            catch (Exception e) when (!(e is TaskCanceledException || e is OperationCanceledException))
            {
                this.ReportCommunicationError(e);
            }
            finally
            {
                // Close runs however the request ended, so the client is never left waiting.
                response.Close();
            }
        }

        /// <summary>
        /// A throwing error handler can't end the loop, nor is it handed its own exception again.
        /// </summary>
        private void ReportCommunicationError(Exception e)
        {
            try
            {
                this.OnCommunicationError(this, new ExceptionEventArgs(e));
            }
            catch
            {
                // do nothing.
            }
        }

        private void Dispose(bool disposing)
        {
            if (this.disposed)
            {
                return;
            }

            if (disposing)
            {
                // Managed cleanup runs only on explicit Dispose; the finalizer path only marks the
                // object as disposed.
                this.StopListening();
                this.SafeDisposeHttpListener();
            }

            this.disposed = true;
        }

        private void SafeDisposeHttpListener()
        {
            try
            {
                this.httpListener.Stop();
            }
            catch
            {
                // do nothing.
            }

            try
            {
                // Abort follows Stop so that any remaining queued connections are dropped and the
                // listener's handle is released.
                this.httpListener.Abort();
            }
            catch
            {
                // do nothing.
            }
        }
    }
}
