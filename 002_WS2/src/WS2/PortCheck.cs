/*
 * Probes a host for a web port, trying the HTTP port first and then the HTTPS port, using
 * 8000/8443 instead of 80/443 when UseOnlySelnevelPorts is set. The first port that accepts a TCP
 * connection within three seconds sets the scheme and port in Globals and yields "ok"; otherwise
 * the result is "-1".
 */
using System.Net.Sockets;
using System.Threading.Tasks;

namespace WS2
{
    internal class PortCheck
    {
        public static async Task<string> CheckPortsAndReturnSchemeOrMinus1Async(string Host)
        {
            Logger.Log($"Checking Ports for '{Host}' ...");
            string httpStartCall = "";

            string Port = Globals.UseOnlySelnevelPorts ? "8000" : "80";
            if (await IsPortOpenAsync(Host, int.Parse(Port)))
            {
                httpStartCall = "http";
                Logger.Log($"Port {Port} is open.");
            }
            else { Logger.Log($"No connect at Port {Port}."); }

            // Runs only if the HTTP probe failed, so an open HTTP port wins even when the HTTPS
            // port is open too.
            if (httpStartCall == "")
            {
                Port = Globals.UseOnlySelnevelPorts ? "8443" : "443";
                if (await IsPortOpenAsync(Host, int.Parse(Port)))
                {
                    httpStartCall = "https";
                    Logger.Log($"Port {Port} is open.");
                }
                else { Logger.Log($"No connect at Port {Port}."); }
            }

            // On failure, Globals keep any earlier scheme and port.
            if (httpStartCall == "") { return "-1"; }

            Globals.HTTPStartCall = httpStartCall;
            Globals.StartPort = Port;

            return "ok";
        }

        private static async Task<bool> IsPortOpenAsync(string host, int port, int timeoutMs = 3000)
        {
            try
            {
                using (var client = new TcpClient())
                {
                    Task connectTask = client.ConnectAsync(host, port);
                    Task timeoutTask = Task.Delay(timeoutMs);

                    // WhenAny does not rethrow a failed connect; that task just completes first
                    // with Connected false.
                    Task completed = await Task.WhenAny(connectTask, timeoutTask);

                    return completed == connectTask && client.Connected;
                }
            }
            catch
            {
                // Exceptions while starting the attempt also count as a closed port.
                return false;
            }
        }

    }
}
