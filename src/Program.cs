/*
 * Parses the command-line arguments into static settings, shows a banner, fills in the host
 * address from DNS when none was given, then runs one task. Help prints usage. Create scans the
 * Widget folder under the path for zip files and builds a fresh widgetlist.xml from them. The
 * fixip task loads the existing list and rewrites the host part of every download URL.
 */
using System;
using System.Linq;
using System.Threading.Tasks;

namespace WidgetListCreator
{
    enum Task
    {
        help,
        create,
        fixip
    }

    enum Next
    {
        param,
        ip
    }

    class Program
    {
        static Task task = Task.create;
        static bool silence = false;
        static string path = ".";
        /// <summary>
        /// Null until "-ip" supplies a value; Main then fills it from this host's DNS addresses
        /// (GetMyIP).
        /// </summary>
        static string ip = null;
        /// <summary>
        /// Tracks what the next argument means: after "-ip" the following argument is taken as the
        /// address, and the state then returns to reading switches.
        /// </summary>
        static Next next=Next.param;

        static void Main(string[] args)
        {
            if (args.Count() == 0)
            {
                task = Task.help;
            }
            else
            {
                foreach (string arg in args)
                {
                    switch(next)
                    {
                        case Next.ip: 
                            ip = arg;
                            next = Next.param;
                            break;
                        default:
                            switch (arg)
                            {
                                case "-h": task = Task.help; break;
                                case "-s": silence = true;break;
                                case "-ip": next = Next.ip;break;
                                case "-fip": task = Task.fixip;break;
                                default: path = arg; break;
                            }
                            break;
                    }
                }
            }
            // Non-short-circuit OR: the banner prints unless silent, and always with help.
            if (!silence | task == Task.help)
            {
                Console.WriteLine("WidgetList creator v0.9 (c) Melredex");
                Console.WriteLine();
            }

            // This runs before the dispatch, so the DNS lookup also happens for help.
            if (ip == null)
            {
                ip=GetMyIP();
            }

            // Create and any other value fall through to CreateXML.
            switch (task)
            {
               case Task.fixip:FixIP(); break;
               case Task.help: Help(); break;
               case Task.create: 
               default : CreateXML(); break;
            }
        }

        private static void CreateXML()
        {
            // Passing true starts an empty document whether or not the file exists, so entries
            // from an old list are not kept.
            WidgetList list = new WidgetList(path, ip, true);
            if (!silence)
            {
                Console.WriteLine("New " + path + "\\widgetlist.xml created");
            }
            System.IO.DirectoryInfo di = new System.IO.DirectoryInfo(path + "\\Widget");
            // Only zip files directly in the Widget folder are listed, not those in its
            // subfolders.
            System.IO.FileInfo[] files = di.GetFiles("*.zip");
            foreach (System.IO.FileInfo fi in files)
            {
                list.Add(di.ToString(), fi.Name);
                if (!silence)
                {
                    Console.WriteLine("Added " + fi.Name);
                }
            }

            // Nothing is written to disk until this call. If an Add throws first, any existing
            // widgetlist.xml is left unchanged.
            list.Save();
        }

        private static void FixIP()
        {
            // Passing false loads the existing file. If that file is missing, an empty list is
            // saved instead.
            WidgetList list = new WidgetList(path, ip, false);
            list.UpdateIP();
            list.Save();
            if (!silence)
            {
                Console.WriteLine("Updated all IP entry.");
            }
        }

        /// <summary>
        /// Takes the first address DNS returns that is neither loopback nor IPv6 link-local (else
        /// the first one), in brackets when it is IPv6, as a URL's host needs.
        /// </summary>
        private static string GetMyIP()
        {
            string hostName = System.Net.Dns.GetHostName();
            System.Net.IPAddress[] addresses = System.Net.Dns.GetHostEntry(hostName).AddressList;
            System.Net.IPAddress address = addresses.FirstOrDefault(a => !System.Net.IPAddress.IsLoopback(a) && !a.IsIPv6LinkLocal) ?? addresses[0];
            return address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetworkV6 ? "[" + address + "]" : address.ToString();
        }

        private static void Help()
        {
            Console.WriteLine("WidgetListCreator.exe [-s] [-h] [-ip ipaddress] [-fip] [path to widgetlist.xml]");
            Console.WriteLine("\t-s\tSilent");
            Console.WriteLine("\t-h\tHelp");
            Console.WriteLine("\t-ip\tsetting IP address");
            Console.WriteLine("\t-fip\tonly the IP-s updated");
        }
    }
}
