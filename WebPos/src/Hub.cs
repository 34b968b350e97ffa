/*
 * Keeps a shared list of server-sent-event clients, each tagged with a tenant, and guards every
 * access with a lock on that list. Serve registers a client and writes its queued frames to the
 * response stream until a write throws, then removes it. Publish formats one frame and offers it
 * to every queue of that tenant, and Count reports how many are connected.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Alfa;

namespace WebPos
{
    /// <summary>
    /// Gerçek zamanlı akış (SSE): yazma işlemi tenant'ın istemcilerine olay yayınlar,
    /// istemci değişen kaynağı çeker.
    /// </summary>
    public static class Hub
    {
        /// <summary>
        /// Shared by all request threads; every add, remove and query of it happens inside lock
        /// (_clients).
        /// </summary>
        static readonly List<Client> _clients = new List<Client>();

        class Client
        {
            public string Tenant;
            /// <summary>
            /// Bounded at 200 frames, and Publish uses TryAdd without a wait, so once a client's
            /// writer falls 200 frames behind, further frames for that client are not queued.
            /// </summary>
            public BlockingCollection<string> Q = new BlockingCollection<string>(200);
        }

        /// <summary>Tenant'taki tüm istemcilere bir kaynak türü için bildirim gönderir.</summary>
        public static void Publish(string tenant, string type, object data)
        {
            var frame = "event: " + type + "\ndata: " + J.Str(data) + "\n\n";
            lock (_clients)
                foreach (var c in _clients.Where(x => x.Tenant == tenant))
                    c.Q.TryAdd(frame);
        }

        /// <summary>İstemcinin kuyruğunu akışa yazar; yazma hata verince çıkar.</summary>
        public static void Serve(string tenant, Stream s)
        {
            var c = new Client { Tenant = tenant };
            lock (_clients) _clients.Add(c);
            try
            {
                // retry: 3000 tells the browser's EventSource to wait 3000 ms before reconnecting,
                // and the hello event arrives as soon as the stream opens.
                var hdr = Encoding.UTF8.GetBytes("retry: 3000\nevent: hello\ndata: {}\n\n");
                s.Write(hdr, 0, hdr.Length);
                s.Flush();
                while (true)
                {
                    string f;
                    // TryTake waits at most 20000 ms; on timeout a line starting with a colon is
                    // sent, which SSE treats as a comment the browser discards.
                    if (!c.Q.TryTake(out f, 20000)) f = ": ping\n\n";   // aracı bağlantıyı düşürmesin
                    var b = Encoding.UTF8.GetBytes(f);
                    s.Write(b, 0, b.Length);
                    s.Flush();
                }
            }
            catch { }
            finally { lock (_clients) _clients.Remove(c); }
        }

        public static int Count(string tenant) { lock (_clients) return _clients.Count(x => x.Tenant == tenant); }
    }
}
