/*
 * Runs a local HTTP listener on port 24587, routes each GET or POST to the response class for its
 * path, and writes the result as UTF-8 JSON. Accepting is asynchronous but chained: each callback
 * handles one request and only then calls receive to wait for the next, so requests are served one
 * at a time. Stop ends the chain, because a callback that finds the listener stopped returns
 * without re-arming.
 */
using System;
using System.Text;
using System.Net;
using System.Net.Mail;

namespace IxriVan
{
    class SeldarexHttpServer
    {
        private HttpListener listener;

        public void Start()
        {
            listener = new HttpListener();
            listener.Prefixes.Add("http://localhost:24587/");
            listener.Start();
            receive();
        }

        public void Stop()
        {
            if (this.listener != null && (this.listener.IsListening))
            {
                this.listener.Stop();
            }
        }

        private void receive()
        {
            listener.BeginGetContext(new AsyncCallback(ListenerCallback), listener);
        }

        private void ListenerCallback(IAsyncResult result)
        {
            if (listener.IsListening)
            {
                var context = listener.EndGetContext(result);

                HttpListenerRequest request = context.Request;
                StringBuilder builder = new StringBuilder();

                var response = context.Response;
                response.ContentEncoding = Encoding.UTF8;
                response.ContentType = "application/json; charset=utf-8";
                response.AddHeader("Access-Control-Allow-Origin", "*"); // SELDAREX site sends a query, so allow all origins

                // OPTIONS gets only the allowed-headers reply and an empty body. Methods other
                // than GET, POST and OPTIONS also fall through with an empty body and the default
                // status.
                if (request.HttpMethod == "OPTIONS")
                { 
                    // preflight request sent by the browser
                    response.AddHeader("Access-Control-Allow-Headers", "Content-Type");
                }
                else if (request.HttpMethod == "GET" || request.HttpMethod == "POST")
                {
                    SeldarexHelper.AddMessageTask("Запрос " + request.HttpMethod + " " + request.Url.LocalPath);
                    SeldarexHttpResponseBase controllerObject = null;
                    switch (request.Url.LocalPath)
                    { 
                        case "/r0":
                            controllerObject = new SeldarexHttpResponseR0(request.QueryString);
                            break;
                        case "/r1":
                            controllerObject = new SeldarexHttpResponseR1(request.QueryString);
                            break;
                        case "/r3":
                            controllerObject = new SeldarexHttpResponseR3(request.QueryString);
                            break;
                        case "/r4":
                            controllerObject = new SeldarexHttpResponseR4(request);
                            break;
                        // Unknown paths get a 404 HTML body. The raw URL is HTML-encoded so its
                        // characters appear as text rather than markup.
                        default:
                            builder.Append("Not found");
                            builder.AppendFormat("<div>Path: {0}</div>", WebUtility.HtmlEncode(request.RawUrl));
                            response.ContentType = "text/html; charset=utf-8";
                            response.StatusCode = 404;
                            response.StatusDescription = "Not Found";
                            break;
                    }
                    if (controllerObject != null)
                    {
                        builder.Append(controllerObject.GetJsonResponse());
                    }
                }

                // An empty body, as for OPTIONS, skips setting the length and writing. The stream
                // is still closed to finish the response.
                byte[] buffer = System.Text.Encoding.UTF8.GetBytes(builder.ToString());
                if (buffer.Length > 0)
                {
                    response.ContentLength64 = buffer.Length;
                    response.OutputStream.Write(buffer, 0, buffer.Length);
                }
                response.OutputStream.Close();

                receive();
            }
        }
    }
}
