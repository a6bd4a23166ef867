/*
 * Detects and reports a missing internet connection for search features. Offline is a quick
 * pre-check from the OS network state, and Require pairs it with a warning dialog and returns
 * whether the caller may go on. IsConnectionFailure classifies an exception from a request, so a
 * broken connection can be told apart from a genuine empty result.
 */
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Windows.Forms;

namespace RapidTagger {
    public static class Connectivity {
        public const string Message = "An internet connection is required to use this search tool. Check your connection, then search again.";

        public static bool Offline {
            get {
                // If the network query itself fails, the connection is assumed present, so the
                // search is still attempted rather than blocked.
                try { return !NetworkInterface.GetIsNetworkAvailable(); }
                catch (NetworkInformationException) { return false; }
            }
        }

        // A failed search must not masquerade as a legitimate "no results" answer, so name
        // the failure mode when it is patently a broken connection rather than a bad query.
        public static bool IsConnectionFailure(Exception ex) {
            // Walks the InnerException chain, because a socket error usually arrives wrapped
            // inside another exception.
            for (Exception? e = ex; e != null; e = e.InnerException) {
                if (e is HttpRequestException h &&
                    (h.HttpRequestError == HttpRequestError.NameResolutionError ||
                     h.HttpRequestError == HttpRequestError.ConnectionError))
                    return true;
                if (e is SocketException s &&
                    (s.SocketErrorCode == SocketError.HostNotFound ||
                     s.SocketErrorCode == SocketError.TryAgain ||
                     s.SocketErrorCode == SocketError.NoData ||
                     s.SocketErrorCode == SocketError.NetworkUnreachable ||
                     s.SocketErrorCode == SocketError.HostUnreachable ||
                     s.SocketErrorCode == SocketError.NetworkDown))
                    return true;
            }
            // Anything else, such as a timeout or an HTTP status error, is not treated as a lost
            // connection.
            return false;
        }

        public static void ShowRequired(IWin32Window owner) =>
            frmFancyMessage.Show(owner, Message, "Internet Connection Required", MessageBoxButtons.OK, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button1);

        public static bool Require(IWin32Window owner) {
            if (!Offline)
                return true;
            ShowRequired(owner);
            return false;
        }
    }
}
