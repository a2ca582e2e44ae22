/*
 * Runs a one-shot local HTTP server that catches the browser redirect at the end of a checkout. A
 * caller reserves a port with GetAvailablePort and then starts WaitForReturnAsync on that port
 * before sending the user to the checkout page. The wait serves only the first request and answers
 * it with a self-contained page from BuildResultHtml. It turns that request's path and query into
 * a CheckoutReturnResult. Cancellation comes back as a result value rather than an exception.
 */
using rallezo.Services.Subscription.Models;
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web;

namespace rallezo.Services.Subscription
{
    /// <summary>
    /// Simple helpers for capturing the loopback checkout return URLs the UI opens in a browser.
    /// </summary>
    public static class LoopbackCheckoutListener
    {
        /// <summary>
        /// Asks the OS for a free TCP port and immediately releases it.
        /// </summary>
        public static int GetAvailablePort()
        {
            // Port 0 makes the OS pick a free port. It is read from LocalEndpoint after Start and
            // released by Stop, so nothing keeps it reserved after this method returns.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        /// <summary>
        /// Waits for a single checkout return hit on /checkout/success|cancel|error,
        /// replies with a friendly HTML page, and maps it to a <see cref="CheckoutReturnResult"/>.
        /// </summary>
        public static async Task<CheckoutReturnResult> WaitForReturnAsync(int port, CancellationToken cancellationToken)
        {
            // HttpListener prefixes must end with "/". The host must match the address the
            // redirect targets, because the listener only accepts requests for this exact prefix.
            var prefix = $"http://127.0.0.1:{port}/";
            using var listener = new HttpListener();
            listener.Prefixes.Add(prefix);
            // Start runs before the first await, so the caller already holds a listening socket
            // when it receives the task.
            listener.Start();

            try
            {
                // WaitAsync ends the wait as soon as the token is cancelled. The pending
                // GetContextAsync is not cancelled by it; stopping the listener in the finally
                // block ends it.
                var context = await listener.GetContextAsync().WaitAsync(cancellationToken);
                var request = context.Request;

                // Lowercasing lets "/Checkout/Success" match the cases below. A request without a
                // Url falls back to "/", which maps to Error.
                var path = request.Url?.AbsolutePath?.ToLowerInvariant() ?? "/";
                // Missing txn or reason parameters yield null and are passed on unchanged.
                var query = HttpUtility.ParseQueryString(request.Url?.Query ?? string.Empty);
                var txn = query["txn"];
                var reason = query["reason"];

                // Only one request is read, so its path alone decides the outcome. Any path not
                // listed here, including the root, is treated as an error.
                var status = path switch
                {
                    "/checkout/success" => CheckoutReturnStatus.Success,
                    "/checkout/cancel" => CheckoutReturnStatus.Cancelled,
                    "/checkout/error" => CheckoutReturnStatus.Error,
                    _ => CheckoutReturnStatus.Error
                };

                // The HTML is encoded once, and its byte count is used for ContentLength64. The
                // UTF-8 length can exceed the character count, so the string length would be
                // wrong.
                var html = BuildResultHtml(status, txn, reason);
                var bytes = Encoding.UTF8.GetBytes(html);

                // The status is 200 for every outcome because the page is meant for the user; the
                // outcome travels in the returned result instead.
                context.Response.StatusCode = 200;
                context.Response.ContentType = "text/html; charset=utf-8";
                context.Response.ContentLength64 = bytes.Length;
                await context.Response.OutputStream.WriteAsync(bytes, 0, bytes.Length, cancellationToken);
                // Closing the output stream finishes the response before the finally block stops
                // the listener.
                context.Response.OutputStream.Close();

                // The transaction id and reason are returned as received, or null when absent.
                return new CheckoutReturnResult(status, txn, reason);
            }
            catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
            {
                return new CheckoutReturnResult(CheckoutReturnStatus.Cancelled, null, "user_cancelled");
            }
            catch (OperationCanceledException)
            {
                return new CheckoutReturnResult(CheckoutReturnStatus.Timeout, null, "timeout");
            }
            finally
            {
                // Stops the listener on every exit path before the using declaration disposes it.
                if (listener.IsListening)
                {
                    listener.Stop();
                }
            }
        }

        // --- Local HTML renderer (inline CSS) ---
        private static string BuildResultHtml(
            CheckoutReturnStatus status,
            string? txn,
            string? reason)
        {
            // Timeout and Error share the error wording, because only Success and Cancelled are
            // tested here.
            var isSuccess = status == CheckoutReturnStatus.Success;
            var isCancelled = status == CheckoutReturnStatus.Cancelled;

            var title = isSuccess
                ? "Purchase complete"
                : isCancelled
                    ? "Checkout closed"
                    : "Checkout error";

            // Success and Cancelled show the same sentence. For errors, the reason appears only
            // when it is not blank, and it is HTML-encoded here because message is inserted into
            // the page without further encoding. The transaction id is never shown.
            var message = isSuccess
                ? "You can return to the app."
                : isCancelled
                    ? "You can return to the app."
                    : !string.IsNullOrWhiteSpace(reason)
                        ? $"Something went wrong ({WebUtility.HtmlEncode(reason)}). You can return to the app."
                        : "Something went wrong. You can return to the app.";

            // In this interpolated verbatim string, CSS braces are doubled to stay literal and
            // attribute quotes are doubled. Only title and message are interpolated.
            return $@"
            <!doctype html>
            <html lang=""en"">
            <head>
              <meta charset=""utf-8"" />
              <meta name=""viewport"" content=""width=device-width, initial-scale=1"" />
              <title>{WebUtility.HtmlEncode(title)}</title>

              <style>
                html, body {{
                  margin: 0;
                  padding: 0;
                }}

                body {{
                  font-family: system-ui, -apple-system, Segoe UI, Roboto, sans-serif;

                  background-image:
                    linear-gradient(rgba(0, 51, 51, 0.9), rgba(0, 51, 51, 0.9)),
                    url('https://www.vendor-site.example/wp-content/uploads/2024/05/sheet_music-scaled.jpg');
                  background-size: cover;
                  background-position: center;
                  background-repeat: no-repeat;

                  min-height: 100vh;
                }}

                .header {{
                  display: flex;
                  justify-content: center;
                  align-items: center;
                  height: 100px;
                  background-color: #fff;
                  box-shadow: 0px 4px 8px rgba(0, 0, 0, 0.2);
                  margin-bottom: 8px;
                  position: sticky;
                  top: 0;
                  z-index: 1000;
                }}

                .header img {{
                  height: 60px;
                  width: auto;
                }}

                .body {{
                  max-width: 1200px;
                  margin: 0 auto;
                  width: 100%;
                  padding: 0 16px 24px;
                }}

                .card {{
                  border-radius: 24px;
                  background: #fff;
                  margin: 24px 0;
                  box-shadow: 0 20px 50px rgba(0,0,0,0.20);
                  overflow: hidden;
                }}

                .card-inner {{
                  padding: 64px 32px;
                  min-height: 600px;

                  display: flex;
                  flex-direction: column;
                  align-items: center;
                  justify-content: center;

                  text-align: center;
                }}

                h1 {{
                  margin: 0 0 14px;
                  font-size: 40px;
                  line-height: 1.1;
                  letter-spacing: -0.02em;
                  color: #0f172a;
                }}

                p {{
                  margin: 0;
                  font-size: 18px;
                  line-height: 1.6;
                  color: #334155;
                  max-width: 52ch;
                }}

                @media (max-width: 480px) {{
                  .card-inner {{
                    padding: 48px 20px;
                    min-height: 300px;
                  }}
                  h1 {{
                    font-size: 32px;
                  }}
                  p {{
                    font-size: 16px;
                  }}
                }}
              </style>
            </head>

            <body>
              <div class=""header"">
                <img src=""https://www.vendor-site.example/wp-content/uploads/2023/04/app-icon-black-transparent.png"" alt=""RALLEZO"" />
              </div>

              <div class=""body"">
                <div class=""card"">
                  <div class=""card-inner"">
                    <h1>{WebUtility.HtmlEncode(title)}</h1>
                    <p>{message}</p>
                  </div>
                </div>
              </div>
            </body>
            </html>";
        }

    }
}
