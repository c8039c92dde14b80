/*
 * Hosts the Web API in a console process. Main builds CreateConfiguration into an in-process
 * HttpServer, listens with HttpListener on the configured URL and hands each incoming context to
 * Serve, one at a time. Serve converts HttpListener's request into an HttpRequestMessage for the
 * server pipeline, then copies the resulting HttpResponseMessage back onto HttpListener's
 * response. The tests build their own HttpServer on the same configuration, so routes and the
 * sign-in handler match what Main serves.
 */
using System;
using System.Configuration;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Web.Http;
using GSF.Web.Security;

namespace LSCVSReport
{
    /// <summary>
    /// Serves the API controllers behind HttpListener on the config file's "ListenURL".
    /// </summary>
    public class Program
    {
        #region [ Methods ]

        /// <summary>
        /// The configuration of both controllers: their attribute routes and the sign-in handler.
        /// </summary>
        public static HttpConfiguration CreateConfiguration()
        {
            HttpConfiguration config = new HttpConfiguration();
            config.MapHttpAttributeRoutes();
            // Runs ahead of the controllers for every request, so the principal is set before any
            // role check.
            config.MessageHandlers.Add(new AuthenticationHandler());
            // Builds the attribute routes now rather than on the first request.
            config.EnsureInitialized();
            return config;
        }

        public static void Main()
        {
            // HttpListener only accepts a prefix ending in "/", so the setting must have one.
            string url = ConfigurationManager.AppSettings["ListenURL"];

            using (HttpServer server = new HttpServer(CreateConfiguration()))
            using (HttpMessageInvoker invoker = new HttpMessageInvoker(server))
            using (HttpListener listener = new HttpListener())
            {
                listener.Prefixes.Add(url);
                listener.Start();
                Console.WriteLine("Listening on {0}", url);

                // Requests are handled one after another on this thread, and the loop never ends.
                // The using blocks therefore dispose only when an exception escapes.
                while (true)
                    Serve(invoker, listener.GetContext());
            }
        }

        // Copies method, URL, headers and body into a request, and status, content type and body
        // of the response back out.
        private static void Serve(HttpMessageInvoker invoker, HttpListenerContext context)
        {
            using (HttpRequestMessage request = new HttpRequestMessage(new HttpMethod(context.Request.HttpMethod), context.Request.Url))
            {
                // The listener's input stream is wrapped rather than copied, so the body is read
                // only when a controller reads it.
                request.Content = new StreamContent(context.Request.InputStream);

                foreach (string name in context.Request.Headers.AllKeys)
                {
                    string[] values = context.Request.Headers.GetValues(name);
                    // Headers such as Content-Type belong on the content, and the request headers
                    // refuse them. Those are added to the content headers instead.
                    if (!request.Headers.TryAddWithoutValidation(name, values))
                        request.Content.Headers.TryAddWithoutValidation(name, values);
                }

                // Result blocks until the pipeline answers, holding the loop for that time.
                using (HttpResponseMessage response = invoker.SendAsync(request, CancellationToken.None).Result)
                {
                    context.Response.StatusCode = (int)response.StatusCode;

                    // A response with no content gets only its status code.
                    if (response.Content != null)
                    {
                        byte[] body = response.Content.ReadAsByteArrayAsync().Result;
                        // A reply without a content type sets null here.
                        context.Response.ContentType = response.Content.Headers.ContentType?.ToString();
                        context.Response.OutputStream.Write(body, 0, body.Length);
                    }

                    // Closing sends the response and frees the context for the next GetContext.
                    context.Response.Close();
                }
            }
        }

        #endregion
    }
}
