// Shims for APIs net48 lacks (filled by the platform issue).
#nullable enable
using System.Diagnostics;
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;

namespace Polyfills
{
    static partial class Polyfill
    {
        extension(Environment)
        {
            public static long TickCount64 => (long)(Stopwatch.GetTimestamp() * (1000.0 / Stopwatch.Frequency));
        }

        extension(double)
        {
            public static bool IsFinite(double d) => !double.IsNaN(d) && !double.IsInfinity(d);
        }

        extension(Path)
        {
            public static bool IsPathFullyQualified(string path)
            {
                if (path == null) throw new ArgumentNullException(nameof(path));
                if (Path.DirectorySeparatorChar == '/') return path.StartsWith("/", StringComparison.Ordinal);
                static bool Slash(char c) => c == '/' || c == '\\';
                return path.Length >= 2 && Slash(path[0]) && Slash(path[1])
                    || path.Length >= 3 && char.IsLetter(path[0]) && path[1] == ':' && Slash(path[2]);
            }
        }

        extension(HttpStatusCode)
        {
            public static HttpStatusCode TooManyRequests => (HttpStatusCode)429;
        }

        extension(HttpRequestException exception)
        {
            public HttpStatusCode? StatusCode
            {
                get
                {
                    if (exception.Data["StatusCode"] is HttpStatusCode code) return code;
                    // Without a code stored in Data, the status is parsed from the message's "ddd
                    // (" text, where .NET sets this property from the response.
                    var m = Regex.Match(exception.Message, @"\b([1-5]\d\d) \(", RegexOptions.CultureInvariant);
                    return m.Success ? (HttpStatusCode)int.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture) : null;
                }
            }

            public HttpRequestError HttpRequestError
            {
                get
                {
                    for (var e = exception.InnerException; e != null; e = e.InnerException)
                    {
                        switch (e)
                        {
                            case SocketException s:
                                return s.SocketErrorCode is SocketError.HostNotFound or SocketError.TryAgain or SocketError.NoData
                                    ? HttpRequestError.NameResolutionError : HttpRequestError.ConnectionError;
                            case WebException { Status: WebExceptionStatus.NameResolutionFailure or WebExceptionStatus.ProxyNameResolutionFailure }:
                                return HttpRequestError.NameResolutionError;
                            case WebException { Status: WebExceptionStatus.ConnectFailure }:
                                return HttpRequestError.ConnectionError;
                            case WebException { Status: WebExceptionStatus.SecureChannelFailure or WebExceptionStatus.TrustFailure }:
                            case System.Security.Authentication.AuthenticationException:
                                return HttpRequestError.SecureConnectionError;
                        }
                    }
                    return HttpRequestError.Unknown;
                }
            }
        }

        extension(TcpListener listener)
        {
            public async Task<TcpClient> AcceptTcpClientAsync(CancellationToken cancellationToken)
            {
                cancellationToken.ThrowIfCancellationRequested();
                using (cancellationToken.Register(listener.Stop))
                {
                    try { return await listener.AcceptTcpClientAsync().ConfigureAwait(false); }
                    catch (Exception e) when (cancellationToken.IsCancellationRequested
                        && e is ObjectDisposedException or SocketException or InvalidOperationException)
                    {
                        throw new OperationCanceledException(cancellationToken);
                    }
                }
            }
        }

        extension(FolderBrowserDialog dialog)
        {
            // The getter always gives false and the setter ignores its value, unlike .NET's
            // FolderBrowserDialog, where setting it to true shows the description as the dialog's
            // title.
            public bool UseDescriptionForTitle { get => false; set { } }
        }

        extension(Application)
        {
            // Empty in this stub, unlike .NET 9 WinForms, where this sets the colour mode
            // (classic, system or dark) of the application's windows.
            public static void SetColorMode(SystemColorMode mode) { }
        }
    }
}

namespace System.Net.Http
{
    public enum HttpRequestError
    {
        Unknown, NameResolutionError, ConnectionError, SecureConnectionError, HttpProtocolError, ExtendedConnectNotSupported,
        VersionNegotiationError, UserAuthenticationError, ProxyTunnelError, InvalidResponse, ResponseEnded, ConfigurationLimitExceeded
    }
}

namespace System.Windows.Forms
{
    public enum SystemColorMode { Classic = 0, System = 1, Dark = 2 }
}

namespace RapidTagger
{
    static class ApplicationConfiguration
    {
        public static void Initialize()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
        }
    }
}
