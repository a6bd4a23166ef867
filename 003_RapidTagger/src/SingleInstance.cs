using System.Diagnostics;
using System.Net;
using System.Net.Sockets;

namespace RapidTagger;

/// <summary>
/// Keeps one RapidTagger running per user and program folder. The claim is an exclusive
/// listening port on 127.0.0.1 (under Mono a named mutex is not exclusive across processes); a
/// later launch connects to it and hands over its files and folders as full paths.
/// </summary>
public static class SingleInstance
{
    private static TcpListener? _listener;
    private static Func<string[], Task>? _receiver;
    private static readonly List<string[]> _queued = [];
    private static volatile bool _stopped;

    /// <summary>The port, made from the user and the program's folder so each pair has its own.</summary>
    private static int Port
    {
        get
        {
            uint hash = 17;
            foreach (char c in Environment.UserName + "|" + AppDomain.CurrentDomain.BaseDirectory)
                hash = hash * 31 + c;
            return 49152 + (int)(hash % 16000);
        }
    }

    /// <summary>The claim, or null when another instance holds it. Disposing it releases the claim.</summary>
    public static IDisposable? Claim()
    {
        var listener = new TcpListener(IPAddress.Loopback, Port);
        try
        {
            listener.Start();
        }
        catch (SocketException)
        {
            return null;
        }
        _listener = listener;
        _stopped = false;
        // The listening socket is the claim: closing it frees the port for the next launch.
        return listener.Server;
    }

    /// <summary>Tries for the claim until it is free or <paramref name="milliseconds"/> have passed.</summary>
    public static IDisposable? WaitToClaim(int milliseconds)
    {
        var waited = Stopwatch.StartNew();
        IDisposable? claim;
        while ((claim = Claim()) == null && waited.ElapsedMilliseconds < milliseconds)
            Thread.Sleep(100);
        return claim;
    }

    /// <summary>Hands <paramref name="args"/> to the running instance; true once it has taken them.</summary>
    public static bool SendToRunning(string[] args)
    {
        try
        {
            using var client = new TcpClient();
            client.Connect(IPAddress.Loopback, Port);
            client.ReceiveTimeout = 10000;
            var stream = client.GetStream();
            var writer = new BinaryWriter(stream);
            writer.Write(args.Length);
            // Full paths, since this launch may have another working folder.
            foreach (string arg in args)
                writer.Write(FileRelocation.FullPath(arg));
            writer.Flush();
            return stream.ReadByte() == 1;
        }
        catch (Exception ex) when (ex is IOException or SocketException)
        {
            return false;
        }
    }

    /// <summary>Takes later launches' files on a background thread; those that come before <see cref="SetReceiver"/> are kept for it.</summary>
    public static void StartListening()
    {
        var listener = _listener;
        // Without the claim there is nothing to listen on.
        if (listener == null) return;
        new Thread(() =>
        {
            try
            {
                while (true)
                    using (var client = listener.AcceptTcpClient())
                        Receive(client);
            }
            catch (Exception ex) when (ex is SocketException or ObjectDisposedException or InvalidOperationException)
            {
                // The claim was released.
            }
        }) { IsBackground = true, Name = "SingleInstance" }.Start();
    }

    /// <summary>Reads one launch's files and acknowledges them once the receiver has them.</summary>
    private static void Receive(TcpClient client)
    {
        try
        {
            client.ReceiveTimeout = 5000;
            var stream = client.GetStream();
            var reader = new BinaryReader(stream);
            var args = new string[reader.ReadInt32()];
            for (int i = 0; i < args.Length; i++)
                args[i] = reader.ReadString();
            // Once listening has stopped, no answer: the sender waits for the claim instead.
            if (_stopped) return;
            Func<string[], Task>? receiver;
            lock (_queued)
            {
                receiver = _receiver;
                if (receiver == null) _queued.Add(args);
            }
            receiver?.Invoke(args).Wait();
            stream.WriteByte(1);
        }
        catch
        {
            // A broken or foreign connection is dropped; the listener goes on.
        }
    }

    /// <summary>Sets where launches' files go, and passes it any that came before.</summary>
    public static void SetReceiver(Func<string[], Task> receiver)
    {
        string[][] queued;
        lock (_queued)
        {
            _receiver = receiver;
            queued = [.. _queued];
            _queued.Clear();
        }
        foreach (var args in queued)
            receiver(args);
    }

    /// <summary>Takes no more launches; one arriving now finds the claim once this instance has gone.</summary>
    public static void StopListening() => _stopped = true;
}
