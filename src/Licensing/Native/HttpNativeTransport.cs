/*
 * Sends licensing requests over HTTPS to a fixed base address and returns a reply record with
 * status, body and failure flags, so transport problems do not surface as exceptions. The
 * constructor walks the handler chain to its innermost handler and turns off redirects, cookies
 * and credentials there. It then wraps the chain in one client whose time limit is applied per
 * call. SendAsync passes the request to NativeWire.ValidateRequest and maps its route to a path.
 * It uses GET for Session and Account and POST with a JSON body for the others, then reads the
 * response into memory under a size cap.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;

namespace Talnozo.Licensing.Native
{
    public sealed class HttpNativeTransport : INativeTransport, IDisposable
    {
        public static readonly Uri NativeBase = new Uri("https://api.example/functions/v1/plugin/");
        private readonly HttpClient client;
        private readonly TimeSpan timeout;

        public HttpNativeTransport(HttpMessageHandler handler, TimeSpan? requestTimeout = null)
        {
            if (handler == null) throw new ArgumentNullException(nameof(handler));
            // Only the innermost handler's settings govern redirects and cookies, so nested
            // DelegatingHandlers are skipped; the walk stops early at a delegating handler whose
            // InnerHandler is null.
            var inspected = handler;
            while (inspected is DelegatingHandler delegating && delegating.InnerHandler != null) inspected = delegating.InnerHandler;
            if (inspected is HttpClientHandler managed)
            {
                managed.AllowAutoRedirect = false; managed.UseCookies = false; managed.UseDefaultCredentials = false;
                managed.Credentials = null; managed.PreAuthenticate = false;
            }
            if (inspected is SocketsHttpHandler sockets)
            {
                sockets.AllowAutoRedirect = false; sockets.UseCookies = false; sockets.Credentials = null; sockets.PreAuthenticate = false;
            }
            // Defaults to 15 seconds; anything at or below zero or above five minutes throws.
            timeout = requestTimeout ?? TimeSpan.FromSeconds(15);
            if (timeout <= TimeSpan.Zero || timeout > TimeSpan.FromMinutes(5)) throw new ArgumentOutOfRangeException(nameof(requestTimeout));
            // The client's own timeout is infinite because SendAsync applies the limit through a
            // linked token; passing true makes disposing the client also dispose the handler.
            client = new HttpClient(handler, true) { Timeout = Timeout.InfiniteTimeSpan };
        }

        public async Task<NativeReply> SendAsync(NativeRequest request, CancellationToken cancellation)
        {
            NativeWire.ValidateRequest(request);
            var relative = request.Route switch
            {
                NativeRoute.PairStart => "pair/start", NativeRoute.PairStartBrowser => "pair/start-browser",
                NativeRoute.PairExchange => "pair/exchange", NativeRoute.PairCancel => "pair/cancel",
                NativeRoute.Account => "account", NativeRoute.Session => "session", NativeRoute.Activate => "activate",
                NativeRoute.Refresh => "refresh", NativeRoute.Logout => "logout", _ => throw new NativeProtocolException()
            };
            // The base ends in a slash, so "pair/start" appends to yield
            // .../functions/v1/plugin/pair/start instead of replacing the last segment.
            var uri = new Uri(NativeBase, relative);
            using var message = new HttpRequestMessage(request.Route == NativeRoute.Session || request.Route == NativeRoute.Account ? HttpMethod.Get : HttpMethod.Post, uri);
            message.Headers.CacheControl = new CacheControlHeaderValue { NoStore = true };
            message.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
            if (request.Credential != null) message.Headers.Authorization = new AuthenticationHeaderValue("Bearer", request.Credential);
            if (request.Route != NativeRoute.Session && request.Route != NativeRoute.Account)
            {
                message.Content = new ByteArrayContent(request.Body);
                message.Content.Headers.ContentType = new MediaTypeHeaderValue("application/json") { CharSet = "utf-8" };
            }
            // Either the caller's token or the timeout can now cancel both the send and the body
            // reads.
            using var bound = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
            bound.CancelAfter(timeout);
            // A timeout throws OperationCanceledException while the caller's token is not
            // cancelled and becomes NetworkFailure; cancellation by the caller propagates.
            try
            {
                using var response = await client.SendAsync(message, HttpCompletionOption.ResponseHeadersRead, bound.Token).ConfigureAwait(false);
                var status = (int)response.StatusCode;
                // With redirects off, a 3xx arrives unfollowed, and a RequestUri differing from
                // the built one means a handler rewrote the target; both count as protocol
                // failures.
                if ((status >= 300 && status < 400) || (response.RequestMessage?.RequestUri != null && response.RequestMessage.RequestUri != uri))
                    return new NativeReply { Status = status, ProtocolFailure = true };
                // ContentLength is null when undeclared, making the comparison false, so the read
                // loop below still enforces the limit.
                if (response.Content.Headers.ContentLength > NativeWire.JsonLimit ||
                    !string.Equals(response.Content.Headers.ContentType?.MediaType, "application/json", StringComparison.OrdinalIgnoreCase))
                    return new NativeReply { Status = status, ProtocolFailure = true };
                using var stream = await response.Content.ReadAsStreamAsync(bound.Token).ConfigureAwait(false);
                using var bytes = new MemoryStream();
                var buffer = new byte[1024];
                while (true)
                {
                    var count = await stream.ReadAsync(buffer, 0, buffer.Length, bound.Token).ConfigureAwait(false);
                    if (count == 0) break;
                    // Checked before writing, so the buffer never exceeds JsonLimit; for example,
                    // with 1000 bytes of room left and 1024 read, the reply fails.
                    if (bytes.Length + count > NativeWire.JsonLimit) return new NativeReply { Status = status, ProtocolFailure = true };
                    bytes.Write(buffer, 0, count);
                }
                string retryAfter = null;
                if (response.Headers.TryGetValues("Retry-After", out IEnumerable<string> retryValues))
                {
                    var items = retryValues.ToArray();
                    // More than one Retry-After value is treated as a protocol failure.
                    if (items.Length != 1) return new NativeReply { Status = status, ProtocolFailure = true };
                    retryAfter = items[0];
                }
                // Error statuses such as 4xx and 5xx also reach the caller here with their bodies.
                return new NativeReply { Status = status, Body = bytes.ToArray(), RetryAfter = retryAfter };
            }
            catch (OperationCanceledException) when (!cancellation.IsCancellationRequested) { return new NativeReply { NetworkFailure = true }; }
            catch (HttpRequestException) { return new NativeReply { NetworkFailure = true }; }
            catch (IOException) { return new NativeReply { NetworkFailure = true }; }
        }
        /// <summary>
        /// Through the client, this also disposes the handler given to the constructor.
        /// </summary>
        public void Dispose() => client.Dispose();
    }
}
