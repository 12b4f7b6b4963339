/*
 * Finds the IPv4 address of a given MAC address on the local network by reading the output of "arp
 * -a". If the address is not listed, it pings the broadcast address and then addresses ever
 * farther above and below this host's own last byte, rereading the ARP table after each round. The
 * static myip array is shared: mac2ip fills it, and ping then overwrites its last byte. Main
 * prints the result bare or as a SET line.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Net.NetworkInformation;
using System.Diagnostics;

namespace mac2ip
{
    class Program
    {
        /// <summary>
        /// ping overwrites this array's last byte, so after a search it no longer holds the host's
        /// own address.
        /// </summary>
        private static byte[] myip;

        static void Main(string[] args)
        {
            if (args.Length == 1)
            {
                // Written with no newline, so the output can be captured as a bare value.
                Console.Write(mac2ip(args[0]));
                return;
            }
            if (args.Length == 2) 
            { 
                // An unmatched MAC still prints "SET NAME=" with an empty value.
                Console.WriteLine("SET " + args[0] + "=" + mac2ip(args[1]));
                return; 
            }

            Console.WriteLine("mac2ip v1.00 2007/05/02  by exampledev (http://tools.example/)");
            Console.WriteLine("Search IP address from MAC address in a small LAN environment.");
            Console.WriteLine("");
            Console.WriteLine("mac2ip [MAC Address]");
            Console.WriteLine("mac2ip [ENV Name] [MAC Address]");
            Console.WriteLine("");
            Console.WriteLine("*** for example: a CMD file for synergy client");
            Console.WriteLine("mac2ip.exe SVR_ADDR 00-11-22-33-44-55 > mac2ip-tmp.cmd");
            Console.WriteLine("echo start /b synergyc %%SVR_ADDR%% >> mac2ip-tmp.cmd");
            Console.WriteLine("mac2ip-tmp.cmd");
        }

		private static void ping(byte last, int timeout) {
            // Only the last byte changes, so every probe keeps the host's first three address
            // bytes.
            myip[myip.Length - 1] = last;

			using Ping pingSender = new Ping();
			// The reply is never read; the ping only prompts an ARP exchange so the target can
			// appear in the table that arp reads.
			pingSender.SendAsync(new IPAddress(myip), timeout, null);
		}

        private static string arp(string mac)
        {
            // Each output line is lowercased too, so the match ignores case, but the separators
            // must match arp's own format.
            mac = mac.ToLower();

            using Process p = new Process();
            p.StartInfo.FileName = "arp.exe";
            p.StartInfo.Arguments = ("-a");
            p.StartInfo.CreateNoWindow = true;
            p.StartInfo.UseShellExecute = false;
            p.StartInfo.RedirectStandardOutput = true;
            p.Start();
            // Read all of the output first, so a table larger than the pipe cannot block arp.exe.
            StringReader o = new StringReader(p.StandardOutput.ReadToEnd());
            p.WaitForExit();

            string ret = "";
            string l = o.ReadLine();
            while (l != null) {
                string lowerl = l.ToLower();
                if (lowerl.Contains(mac)) {
                    ret = lowerl.Substring(0, lowerl.IndexOf(mac)).Trim();
                    break;
                }
                l = o.ReadLine();
            }
            return ret;
        }

        private static string mac2ip(string mac)
        {
            // Get my IPv4 Address
            IPAddress[] addresslist = Dns.GetHostAddresses("");
            // Uses the first IPv4 address in the host's address list.
            myip = Array.Find(addresslist, a => a.AddressFamily == AddressFamily.InterNetwork).GetAddressBytes();

            int lastbyteofmyip = myip[myip.Length - 1];

            // search from Arp table
            string ip = arp(mac);
            if (ip != "") {
                return ip;
            }

            // ping to broadcast address
			ping(255, 500);
			ip = arp(mac);
            if (ip != "") {
                return ip;
            }

            // With a last byte of 10, distance 1 pings 11 and 9, distance 10 pings only 20, and
            // distance 246 pings nothing, which ends the loop.
            for (int lastbytedistance = 1; lastbytedistance < 255; lastbytedistance++)
            {
                // ping to target IP address
                bool p = false;
                byte lastbyteofsvr = 0;
                if (lastbyteofmyip + lastbytedistance < 256)
                {
                    lastbyteofsvr = (byte)(lastbyteofmyip + lastbytedistance);
                    ping(lastbyteofsvr, 500);
                    p = true;
                }
                if (lastbyteofmyip - lastbytedistance > 0)
                {
                    lastbyteofsvr = (byte)(lastbyteofmyip - lastbytedistance);
                    ping(lastbyteofsvr, 500);
                    p = true;
                }

				// Both directions are out of range, so no address is left to try.
				if (!p) break;

                ip = arp(mac);
                if (ip != "") return ip;
            }

            return "";
        }
   }
}
