/*
 * Runs a small local HTTP listener on a background thread and hands what it receives to the game
 * thread through two locked queues. Requests under /webhook/ are read as form-style bodies to
 * build "user: comment" strings, and requests under /action/ take action and param from the query
 * string. The game side polls GetNextComment and GetNextAction, which return null when their queue
 * is empty. Each queue keeps only the newest 50 entries.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;

namespace ChiliadTimerScript
{
    public class WebhookServer
    {
        private HttpListener listener;
        private Thread listenerThread;
        private bool isRunning;
        private Queue<string> commentQueue = new Queue<string>();
        private Queue<string[]> actionQueue = new Queue<string[]>();
        /// <summary>
        /// Guards both queues, which are shared between the listener thread and the pollers.
        /// </summary>
        private readonly object lockObj = new object();

        /// <summary>
        /// Returns at once if already running. Both prefixes are bound to localhost on one port,
        /// and the background thread does not keep the process alive.
        /// </summary>
        public void Start(int port = 8080)
        {
            if (this.isRunning) return;
            this.listener = new HttpListener();
            this.listener.Prefixes.Add("http://localhost:" + port + "/webhook/");
            this.listener.Prefixes.Add("http://localhost:" + port + "/action/");
            this.listener.Start();
            this.isRunning = true;
            this.listenerThread = new Thread(this.Listen);
            this.listenerThread.IsBackground = true;
            this.listenerThread.Start();
        }

        /// <summary>
        /// GetContext blocks until a request arrives, so requests are handled one at a time on this
        /// thread. Exceptions are swallowed so that one bad request does not end the loop.
        /// </summary>
        private void Listen()
        {
            while (this.isRunning)
            {
                try
                {
                    HttpListenerContext context = this.listener.GetContext();
                    this.ProcessRequest(context);
                }
                catch (Exception)
                {
                }
            }
        }

        private void ProcessRequest(HttpListenerContext context)
        {
            try
            {
                if (context.Request.Url.AbsolutePath.StartsWith("/action/"))
                {
                    this.ProcessAction(context);
                    return;
                }
                
                // The body is decoded with the encoding the request declares.
                using (StreamReader streamReader = new StreamReader(context.Request.InputStream, context.Request.ContentEncoding))
                {
                    string text = streamReader.ReadToEnd();
                    string comment = this.ExtractComment(text);
                    string username = this.ExtractUsername(text);
                    
                    if (!string.IsNullOrEmpty(comment))
                    {
                        lock (this.lockObj)
                        {
                            this.commentQueue.Enqueue(username + ": " + comment);
                            // Drops the oldest entries, so a 51st comment pushes out the first.
                            while (this.commentQueue.Count > 50)
                            {
                                this.commentQueue.Dequeue();
                            }
                        }
                    }
                }
                this.SendJsonResponse(context, "{\"status\":\"ok\"}");
            }
            catch (Exception)
            {
            }
        }

        private void ProcessAction(HttpListenerContext context)
        {
            try
            {
                // For "?action=Spawn+Car&param=a%20b", action becomes "spawn car" and param
                // becomes "a b".
                string query = context.Request.Url.Query.TrimStart('?');
                string action = Uri.UnescapeDataString(this.ExtractQueryParam(query, "action").Replace("+", " "));
                string param = Uri.UnescapeDataString(this.ExtractQueryParam(query, "param").Replace("+", " "));
                
                if (!string.IsNullOrEmpty(action))
                {
                    lock (this.lockObj)
                    {
                        // The action is lowercased, so the consumer sees one case whatever the
                        // sender used.
                        this.actionQueue.Enqueue(new string[] { action.ToLower(), param ?? "" });
                        while (this.actionQueue.Count > 50)
                        {
                            this.actionQueue.Dequeue();
                        }
                    }
                }
                this.SendJsonResponse(context, "{\"status\":\"ok\"}");
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Closing the response sends it and frees the context.
        /// </summary>
        private void SendJsonResponse(HttpListenerContext context, string json)
        {
            byte[] buffer = Encoding.UTF8.GetBytes(json);
            context.Response.ContentType = "application/json";
            context.Response.ContentLength64 = buffer.Length;
            context.Response.OutputStream.Write(buffer, 0, buffer.Length);
            context.Response.Close();
        }

        /// <summary>
        /// Tries content, then value2, then message. "+" is turned into a space before unescaping,
        /// so "%2B" still yields a literal plus.
        /// </summary>
        private string ExtractComment(string data)
        {
            string comment = this.ExtractQueryParam(data, "content");
            if (string.IsNullOrEmpty(comment))
            {
                comment = this.ExtractQueryParam(data, "value2");
            }
            if (string.IsNullOrEmpty(comment))
            {
                comment = this.ExtractQueryParam(data, "message");
            }
            comment = Uri.UnescapeDataString(comment.Replace("+", " "));
            return comment;
        }

        /// <summary>
        /// Same lookup as comments, over three keys in turn, with "Viewer" when none is found.
        /// </summary>
        private string ExtractUsername(string data)
        {
            string username = this.ExtractQueryParam(data, "username");
            if (string.IsNullOrEmpty(username))
            {
                username = this.ExtractQueryParam(data, "userna");
            }
            if (string.IsNullOrEmpty(username))
            {
                username = this.ExtractQueryParam(data, "value1");
            }
            if (string.IsNullOrEmpty(username))
            {
                username = "Viewer";
            }
            username = Uri.UnescapeDataString(username.Replace("+", " "));
            return username;
        }

        /// <summary>
        /// Returns the still-encoded text after the first "name=" up to the next "&amp;" or the
        /// end, or "" if the key is absent. For example, "a=1&amp;content=hi" with "content" gives
        /// "hi".
        /// </summary>
        private string ExtractQueryParam(string data, string paramName)
        {
            int startIndex = data.IndexOf(paramName + "=");
            if (startIndex == -1)
            {
                return "";
            }
            startIndex += paramName.Length + 1;
            int endIndex = data.IndexOf("&", startIndex);
            if (endIndex == -1)
            {
                return data.Substring(startIndex);
            }
            return data.Substring(startIndex, endIndex - startIndex);
        }

        /// <summary>
        /// Does not block; returns null when nothing is queued.
        /// </summary>
        public string GetNextComment()
        {
            lock (this.lockObj)
            {
                if (this.commentQueue.Count > 0)
                {
                    return this.commentQueue.Dequeue();
                }
            }
            return null;
        }

        public string[] GetNextAction()
        {
            lock (this.lockObj)
            {
                if (this.actionQueue.Count > 0)
                {
                    return this.actionQueue.Dequeue();
                }
            }
            return null;
        }

        /// <summary>
        /// Stopping the listener makes the blocked GetContext throw. Listen catches the exception,
        /// sees isRunning is false and ends.
        /// </summary>
        public void Stop()
        {
            this.isRunning = false;
            if (this.listener != null && this.listener.IsListening)
            {
                this.listener.Stop();
                this.listener.Close();
            }
        }
    }
}
