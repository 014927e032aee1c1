using System;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace BranoMex.Services
{
    /// <summary>
    /// Wakes a computer on the local network with a magic packet.
    /// </summary>
    public static class WakeOnLan
    {
        /// <summary>
        /// Six hex pairs, all joined by the same separator: ':', '-' or none.
        /// </summary>
        private static readonly Regex MacPattern = new(@"^[0-9A-Fa-f]{2}([:-]?)[0-9A-Fa-f]{2}(\1[0-9A-Fa-f]{2}){4}\z");

        /// <summary>
        /// Broadcasts the magic packet for mac (six 0xFF bytes, then the MAC sixteen times) to UDP
        /// port 9. Returns whether it was sent; a malformed MAC returns false without sending.
        /// </summary>
        public static async Task<bool> SendAsync(string mac)
        {
            if (!MacPattern.IsMatch(mac))
            {
                return false;
            }
            byte[] address = Convert.FromHexString(mac.Replace(":", "").Replace("-", ""));
            var packet = new byte[6 + 16 * 6];
            packet.AsSpan(0, 6).Fill(0xFF);
            for (int i = 0; i < 16; i++)
            {
                address.CopyTo(packet, 6 + i * 6);
            }
            try
            {
                using var udp = new UdpClient { EnableBroadcast = true };
                await udp.SendAsync(packet, packet.Length, new IPEndPoint(IPAddress.Broadcast, 9));
                return true;
            }
            catch (SocketException)
            {
                return false;
            }
        }
    }
}
