/*
 * Stand-in for the official release server (https://downloads.example/assets/launcher/), which
 * cannot be reached here. It is the HTTP proxy the launcher is pointed at: it listens on
 * 127.0.0.1:<port>, accepts only CONNECT downloads.example:443, speaks TLS as downloads.example
 * with the given certificate, and answers GET /assets/launcher/<path> with the file of that path
 * inside the release folder, or 404.
 * Usage: mono ReleaseServer.exe <port> <certificate.pfx> <release folder>
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;

namespace A3TOW.Stubs
{
    internal static class ReleaseServer
    {
        static void Main(string[] args)
        {
            var certificate = new X509Certificate2(args[1], "");
            string root = Path.GetFullPath(args[2]).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            var listener = new TcpListener(IPAddress.Loopback, int.Parse(args[0]));
            listener.Start();
            while (true)
            {
                TcpClient client = listener.AcceptTcpClient();
                new Thread(delegate () { Serve(client, certificate, root); }) { IsBackground = true }.Start();
            }
        }

        static void Serve(TcpClient client, X509Certificate2 certificate, string root)
        {
            try
            {
                using (client)
                using (NetworkStream net = client.GetStream())
                {
                    string[] connect = ReadRequestLine(net);
                    if (connect == null || connect[0] != "CONNECT" || connect[1] != "downloads.example:443") { Write(net, "HTTP/1.1 403 Forbidden\r\nContent-Length: 0\r\nConnection: close\r\n\r\n"); return; }
                    Write(net, "HTTP/1.1 200 Connection established\r\n\r\n");
                    using (var tls = new SslStream(net))
                    {
                        tls.AuthenticateAsServer(certificate, false, SslProtocols.Tls12, false);
                        for (string[] request; (request = ReadRequestLine(tls)) != null; ) Answer(tls, request, root);
                    }
                }
            }
            catch (IOException) { }
            catch (AuthenticationException) { }
        }

        static void Answer(Stream tls, string[] request, string root)
        {
            const string prefix = "/assets/launcher/";
            string file = null;
            if (request[0] == "GET" && request[1].StartsWith(prefix, StringComparison.Ordinal))
            {
                file = Path.GetFullPath(Path.Combine(root, Uri.UnescapeDataString(request[1].Substring(prefix.Length))));
                if (!file.StartsWith(root, StringComparison.Ordinal) || !File.Exists(file)) file = null;
            }
            if (file == null) { Write(tls, "HTTP/1.1 404 Not Found\r\nContent-Length: 0\r\n\r\n"); return; }
            using (FileStream f = File.OpenRead(file))
            {
                Write(tls, "HTTP/1.1 200 OK\r\nContent-Type: application/octet-stream\r\nContent-Length: " + f.Length + "\r\n\r\n");
                f.CopyTo(tls);
            }
            tls.Flush();
        }

        /// <summary>
        /// Reads one request head and returns the words of its first line, or null once the client
        /// has closed the connection.
        /// </summary>
        static string[] ReadRequestLine(Stream s)
        {
            var head = new List<byte>();
            while (head.Count < 4 || head[head.Count - 1] != '\n' || head[head.Count - 3] != '\n')
            {
                int b = s.ReadByte();
                if (b < 0) return null;
                head.Add((byte)b);
            }
            string first = Encoding.ASCII.GetString(head.ToArray()).Split('\r')[0];
            string[] words = first.Split(' ');
            return words.Length == 3 ? words : null;
        }

        static void Write(Stream s, string text) { byte[] b = Encoding.ASCII.GetBytes(text); s.Write(b, 0, b.Length); s.Flush(); }
    }
}
