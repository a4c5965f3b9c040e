using System;
using System.Net;
using System.Net.Sockets;

namespace ClientSupport
{
    /// <summary>
    /// Get external IP using UDP echo.
    /// </summary>
    static class UdpIpLookup
    {
        static public IPAddress QueryRemoteIp(string server, int port)
        {
            byte[] request_data = new byte[] {
                0xA6, 0x7C, // unique packet identifier
                0x01, 0x00, // standard query
                0x00, 0x01, // one question
                0x00, 0x00, // no answers
                0x00, 0x00, // no authorities
                0x00, 0x00, // no additional records
                0x02, 0x69, 0x70, 0x00, // "ip" domain
                0x00, 0x01, // type A
                0x00, 0x01  // class IN
            };
            IPAddress ip = null;
            int bytes_received = 0;
            byte[] response_data = null;
            byte[] buffer = new byte[512];
            System.Net.Sockets.Socket socket = null;

            try
            {
                // initialize and connect the socket.
                socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
                socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReceiveTimeout, 10000);

                // try every IP address for the specified service name
                foreach (IPAddress address in Dns.GetHostEntry(server).AddressList) {
                    // The socket and the A-record answer are IPv4 only.
                    if (address.AddressFamily != AddressFamily.InterNetwork)
                        continue;
                    try
                    {
                        socket.SendTo(request_data, new IPEndPoint(address, port));
                        bytes_received = socket.Receive(buffer);
                    }
                    catch (SocketException ex)
                    {
                        // No answer from this address (or it cannot be reached): try the next one.
                        Logger.LogException(ex);
                        continue;
                    }

                    response_data = new byte[bytes_received];
                    Buffer.BlockCopy(buffer, 0, response_data, 0, bytes_received);

                    if (request_data[0] == response_data[0] && request_data[1] == response_data[1]
                        && BitConverter.ToInt16(response_data, 6) == 0x100) //.NET uses opposite endianness as Cisco/Unix
                    {
                        byte[] ip_data = new byte[4];
                        Buffer.BlockCopy(response_data, response_data.Length - 4, ip_data, 0, ip_data.Length);
                        ip = new IPAddress(ip_data);
                        break;
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.LogException(ex);
            }
            finally
            {
                socket?.Close();
            }

            return ip;
        }
    }
}
