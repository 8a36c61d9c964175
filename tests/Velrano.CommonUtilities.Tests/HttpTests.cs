/*
 * Checks AsyncnousHttpListener end to end over loopback, and HttpQueryHelper's parsing and
 * building of query strings. Greeting acts as the caller's responder: it reads the query, writes a
 * 201 response with a greeting body, and throws when a fail parameter is present. The listener
 * test sends one successful and one failing request, follows them through OnRequested and
 * OnCommunicationError, and then checks that stopping closes the prefix.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Velrano.CommonUtilities.Net;
using Xunit;

namespace Velrano.CommonUtilities.Tests
{
    public class HttpTests
    {
        private class Greeting : IHttpResponseSetter
        {
            public Task SetResponse(Uri[] prefixes, HttpListenerRequest request, ref HttpListenerResponse response, CancellationToken token = default)
            {
                var query = request.Url.ParseToQueryDictionary();
                if (query.ContainsKey("fail"))
                    throw new InvalidOperationException("responder failed");
                // Only the request carrying name reaches this indexer, because the fail request
                // throws first.
                var body = Encoding.UTF8.GetBytes("hello " + query["name"]);
                response.StatusCode = 201;
                response.OutputStream.Write(body, 0, body.Length);
                return Task.CompletedTask;
            }
        }

        [Fact]
        public async Task HttpListener_AnswersThroughTheCallersResponder()
        {
            var prefix = new Uri("http://127.0.0.1:" + PortGetter.GetAvailableTcpPort() + "/");
            var requested = new ConcurrentQueue<string>();
            var errors = new ConcurrentQueue<Exception>();
            // The proxy is turned off so the loopback request goes straight to the listener. The
            // five-second timeout stops a missing answer from hanging the test.
            using (var client = new HttpClient(new HttpClientHandler { UseProxy = false }) { Timeout = TimeSpan.FromSeconds(5) })
            using (var listener = new AsyncnousHttpListener<Greeting>(new[] { prefix }, new Greeting()))
            {
                listener.OnRequested += (sender, e) => requested.Enqueue(e.Request.Url.PathAndQuery);
                listener.OnCommunicationError += (sender, e) => errors.Enqueue(e.Exception);
                // A throwing error handler must not be reported back through the error event. The
                // later single-error checks confirm this.
                listener.OnCommunicationError += (sender, e) => throw new InvalidOperationException("error handler failed");
                listener.StartListening();
                Assert.True(listener.IsRunning);

                var answer = await client.GetAsync(new Uri(prefix, "greet?name=Ann"));
                Assert.Equal(HttpStatusCode.Created, answer.StatusCode);
                Assert.Equal("hello Ann", await answer.Content.ReadAsStringAsync());

                var failed = await client.GetAsync(new Uri(prefix, "greet?fail=1"));
                // When the responder throws, the client still gets an answer with status 200, and
                // the responder's exception is the only one recorded.
                Assert.Equal(HttpStatusCode.OK, failed.StatusCode);
                Assert.Equal("responder failed", Assert.Single(errors).Message);
                Assert.Equal(new[] { "/greet?name=Ann", "/greet?fail=1" }, requested);

                listener.StopListening();
                Assert.False(listener.IsRunning);
                Assert.Single(errors);
                // After StopListening nothing answers on the prefix, so the request must fail with
                // HttpRequestException.
                await Assert.ThrowsAsync<HttpRequestException>(() => client.GetAsync(prefix));
            }
        }

        [Fact]
        public void HttpQueryHelper_ParsesAndBuildsQueries()
        {
            var query = new Uri("http://127.0.0.1/path?a=1&b=x").ParseToQueryDictionary();

            // Values come back as strings, and a URI without a query gives an empty dictionary.
            Assert.Equal(new Dictionary<string, string> { ["a"] = "1", ["b"] = "x" }, query);
            Assert.Empty(new Uri("http://127.0.0.1/path").ParseToQueryDictionary());
            // Building adds the leading '?', joins the pairs with '&' and writes the int 1 as "1".
            // An empty dictionary gives an empty string with no '?'.
            Assert.Equal("?a=1&b=x", HttpQueryHelper.ParseToQueryString(new Dictionary<string, object> { ["a"] = 1, ["b"] = "x" }));
            Assert.Equal(string.Empty, HttpQueryHelper.ParseToQueryString(new Dictionary<string, object>()));
        }

        [Fact]
        public void HttpQueryHelper_RefusesMalformedAndDuplicatedParameters()
        {
            // "b" has no '=' and so no value, while "a" appears twice. Both must throw
            // ArgumentException, and the duplicate must also carry an ArgumentException as its
            // inner exception.
            var missing = Assert.Throws<ArgumentException>(() => new Uri("http://127.0.0.1/?a=1&b").ParseToQueryDictionary());
            var duplicated = Assert.Throws<ArgumentException>(() => new Uri("http://127.0.0.1/?a=1&a=2").ParseToQueryDictionary());

            Assert.StartsWith("Invalid query string. Missing key/value pair.", missing.Message);
            Assert.Equal("Query parameter is duplicated", duplicated.Message);
            Assert.IsType<ArgumentException>(duplicated.InnerException);
        }
    }
}
