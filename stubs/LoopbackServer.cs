// Part of the stand-in services in stubs/ (companion API, website account service), which stand in
// for servers that cannot be had here: serves an HttpListener on 127.0.0.1, one task per request.
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;

static class LoopbackServer {
    // Port 0 picks a free loopback port; returns the port served.
    public static int Serve(HttpListener listener, int port, string path, Action<HttpListenerContext> handle) {
        if (port == 0) { var t = new TcpListener(IPAddress.Loopback, 0); t.Start(); port = ((IPEndPoint)t.LocalEndpoint).Port; t.Stop(); }
        listener.Prefixes.Add("http://127.0.0.1:" + port + path + "/");
        listener.Start();
        Task.Run(async () => { while (listener.IsListening) { HttpListenerContext c; try { c = await listener.GetContextAsync(); } catch { return; } var _ = Task.Run(() => handle(c)); } });
        return port;
    }
}
