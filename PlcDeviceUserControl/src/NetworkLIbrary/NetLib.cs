/*
 * Returns the first IPv4 address of the network interface whose name matches exactly, or an empty
 * string when there is no such interface or it has no IPv4 address.
 */
using System;
using System.Net.NetworkInformation;

namespace NetworkLIbrary
{
    internal static class NetLib
    {

        internal static string GetIpFromNameOfNIC(string NameOfNIC)
        {

            string myAddress = "";
            NetworkInterface[] adapters = NetworkInterface.GetAllNetworkInterfaces();

            //이더넷 이름으로 ip를 불러옴.
            foreach (NetworkInterface adapter in adapters)
            {
                // The name comparison is case-sensitive. The outer loop does not stop on a match,
                // so if several adapters share a name, the last one with an IPv4 address wins.
                if (adapter.Name == NameOfNIC)
                {
                    IPInterfaceProperties adapterProperties = adapter.GetIPProperties();
                    foreach (UnicastIPAddressInformation unicastIPAddress in adapterProperties.UnicastAddresses)
                    {
                        if (unicastIPAddress.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
                        {
                            myAddress = unicastIPAddress.Address.ToString().Trim();
                            break;
                        }
                    }
                }
            }

            return myAddress;
        }
    }
}
