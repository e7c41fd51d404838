/*
 * Sets this machine up as a station of a point-of-sale server. It first finds the server on TCP
 * port 3000, then loops over a console menu where each choice picks a page URL, a shortcut name
 * and an icon file. DiscoverServer sets the shared static serverIp by trying localhost, then an
 * address saved on disk, then a threaded sweep of /24 ranges, using CheckPort as the reachability
 * test each time. CreateShortcutAndLaunch builds browser kiosk arguments from the chosen URL,
 * places the icon in local app data and writes serverIp back to the saved file. It then creates a
 * desktop shortcut and starts the browser. Option C can replace serverIp before a station is
 * chosen, since every URL is built from its current value.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace ImpossiblePOS.HardwareSetup
{
    class Program
    {
        /// <summary>
        /// Called once after a shortcut is saved, with null item pointers; any failure of the call
        /// is swallowed at the call site.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("shell32.dll")]
        private static extern void SHChangeNotify(int wEventId, int uFlags, IntPtr dwItem1, IntPtr dwItem2);
        /// <summary>
        /// Shared state: set by DiscoverServer and option C, and read for every station URL, the
        /// icon download address and the saved-IP file. It holds only a host, with no scheme or
        /// port, and ":3000" is appended wherever it is used.
        /// </summary>
        private static string serverIp = "127.0.0.1";

        static void Main(string[] args)
        {
            Console.Title = "Impossible POS - Hardware Stations Setup";
            Console.ForegroundColor = ConsoleColor.Green;
            Console.WriteLine("======================================================================");
            Console.WriteLine("              IMPOSSIBLE POS - HARDWARE STATIONS SETUP                ");
            Console.WriteLine("======================================================================");
            Console.ResetColor();

            // Discovery runs once, before the menu, so the banner shows the address it settled on;
            // it always leaves serverIp set, falling back to 127.0.0.1.
            DiscoverServer();

            while (true)
            {
                Console.ForegroundColor = ConsoleColor.Cyan;
                Console.WriteLine("\n  Central Server: " + serverIp + " (Port 3000)");
                Console.ResetColor();
                Console.WriteLine("======================================================================");
                Console.WriteLine("  Select what this screen or computer will be:");
                Console.WriteLine();
                Console.WriteLine("    [1]  Kitchen Display (Grill / Hot Food KDS)");
                Console.WriteLine("    [2]  Bakery Display (Prep / Cake KDS)");
                Console.WriteLine("    [3]  Bar Display (Cocktails and Beverages KDS)");
                Console.WriteLine("    [4]  Photo Hub (Cake Photo Printing)");
                Console.WriteLine("    [5]  Runner Hub (Order Expediter)");
                Console.WriteLine("    [6]  Lobby TV (Customer Ready Board)");
                Console.WriteLine("    [7]  Hostess Hub (Table Seating)");
                Console.WriteLine("    [8]  Secondary Register (Cashier POS Terminal 2)");
                Console.WriteLine("    [9]  Pair Screen via Smart 4-Digit Code (pair.html)");
                Console.WriteLine("    [K]  Open Station Kiosk Hub (All Screens)");
                Console.WriteLine("    [C]  Change Server IP manually");
                Console.WriteLine("    [0]  Exit");
                Console.WriteLine("======================================================================");
                
                Console.Write("  Enter your choice: ");
                string choice = Console.ReadLine();
                // An empty entry redraws the menu with no message.
                if (string.IsNullOrEmpty(choice)) continue;
                
                // Upper-casing lets "k" and "c" match the K and C cases, and trimming lets " 1 "
                // match case 1.
                choice = choice.Trim().ToUpper();

                if (choice == "0") return;

                if (choice == "C")
                {
                    Console.Write("Enter Central Server IP (e.g. 192.168.1.50): ");
                    string input = Console.ReadLine();
                    if (!string.IsNullOrEmpty(input))
                    {
                        string trimmed = input.Trim();
                        // Any host form that Uri recognizes is accepted. Unrecognized input leaves
                        // the previous serverIp in place without a message. A bare IPv6 address is
                        // bracketed so it can stand as the host in the station URLs.
                        if (Uri.CheckHostName(trimmed) == UriHostNameType.IPv6 && !trimmed.StartsWith("[")) trimmed = "[" + trimmed + "]";
                        // Example: "fe80::1" is classed as IPv6 and becomes "[fe80::1]", which
                        // still checks as IPv6 and is kept, while "my host" is Unknown and
                        // ignored. The new value is not probed with CheckPort and is only saved to
                        // disk once a station is installed.
                        if (Uri.CheckHostName(trimmed) != UriHostNameType.Unknown) serverIp = trimmed;
                    }
                    continue;
                }

                string url = "";
                string appName = "";
                // Every case below assigns its own icon name, which must exist beside the
                // executable or under /icons/ on the server for the shortcut to get that icon.
                string shortcutIconName = "pos.ico";

                // Each case builds its URL from the current serverIp, port 3000 and a page path;
                // query strings such as station=togo or station=2 are passed to the page
                // unchanged.
                switch (choice)
                {
                    case "1":
                        url = "http://" + serverIp + ":3000/cocina.html?station=togo";
                        appName = "Impossible POS - Kitchen KDS";
                        shortcutIconName = "kitchen.ico";
                        break;
                    case "2":
                        url = "http://" + serverIp + ":3000/comanda_pastel.html";
                        appName = "Impossible POS - Bakery KDS";
                        shortcutIconName = "cake_kds.ico";
                        break;
                    case "3":
                        url = "http://" + serverIp + ":3000/kds_bar.html";
                        appName = "Impossible POS - Bar Hub";
                        shortcutIconName = "bar.ico";
                        break;
                    case "4":
                        url = "http://" + serverIp + ":3000/photos.html";
                        appName = "Impossible POS - Photo Hub";
                        shortcutIconName = "photo_hub.ico";
                        break;
                    case "5":
                        url = "http://" + serverIp + ":3000/runner.html";
                        appName = "Impossible POS - Runner Hub";
                        shortcutIconName = "runner.ico";
                        break;
                    case "6":
                        url = "http://" + serverIp + ":3000/espera.html";
                        appName = "Impossible POS - Lobby TV";
                        shortcutIconName = "lobby_tv.ico";
                        break;
                    case "7":
                        url = "http://" + serverIp + ":3000/hostess.html";
                        appName = "Impossible POS - Hostess Hub";
                        shortcutIconName = "hostess.ico";
                        break;
                    case "8":
                        url = "http://" + serverIp + ":3000/caja_v14.html?station=2";
                        appName = "Impossible POS - Cashier 2";
                        shortcutIconName = "pos.ico";
                        break;
                    case "9":
                        url = "http://" + serverIp + ":3000/pair.html";
                        appName = "Impossible POS - Screen Pairing";
                        shortcutIconName = "pos.ico";
                        break;
                    case "K":
                        url = "http://" + serverIp + ":3000/kiosco.html";
                        appName = "Impossible POS - Kiosk Station Hub";
                        shortcutIconName = "pos.ico";
                        break;
                    default:
                        Console.WriteLine("Invalid selection.");
                        // Restarts the loop, so nothing is installed for an unknown choice.
                        continue;
                }

                CreateShortcutAndLaunch(appName, url, shortcutIconName);
                Console.ForegroundColor = ConsoleColor.Green;
                Console.WriteLine("\nStation installed successfully with official icon! Press any key to continue or 0 to exit...");
                Console.ResetColor();
                string done = Console.ReadLine();
                // Only an exact "0" exits; any other line, including an empty one, returns to the
                // menu.
                if (done == "0") return;
            }
        }

        /// <summary>
        /// Stops at the first source that answers on port 3000, using probe timeouts of 300, 500
        /// and 600 ms for localhost, the saved address and each scanned host respectively.
        /// </summary>
        private static void DiscoverServer()
        {
            Console.ForegroundColor = ConsoleColor.Yellow;
            Console.Write("  Scanning network for Impossible POS Central Server... ");
            Console.ResetColor();

            try
            {
                // 1. Highest priority: Localhost (Running locally)
                if (CheckPort("127.0.0.1", 3000, 300))
                {
                    serverIp = "127.0.0.1";
                    Console.ForegroundColor = ConsoleColor.Green;
                    Console.WriteLine("Found on Localhost (127.0.0.1)");
                    Console.ResetColor();
                    return;
                }

                // 2. Second priority: Saved .NET Server IP in AppData (Remembers LAN IPs between runs!)
                string savedIpFile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ImpossiblePOS\\server_ip.txt");
                if (File.Exists(savedIpFile))
                {
                    string saved = File.ReadAllText(savedIpFile).Trim();
                    if (!string.IsNullOrEmpty(saved) && CheckPort(saved, 3000, 500))
                    {
                        serverIp = saved;
                        Console.ForegroundColor = ConsoleColor.Green;
                        Console.WriteLine("Found at " + serverIp + " (Saved IP)");
                        Console.ResetColor();
                        return;
                    }
                }

                // 3. Parallel subnet scanner
                string foundIp = null;
                var hostName = System.Net.Dns.GetHostName();
                var hostEntry = System.Net.Dns.GetHostEntry(hostName);
                
                var subnets = new System.Collections.Generic.List<string>();
                foreach (var ip in hostEntry.AddressList)
                {
                    if (ip.AddressFamily == AddressFamily.InterNetwork && !ip.ToString().StartsWith("127."))
                    {
                        string str = ip.ToString();
                        int lastDot = str.LastIndexOf('.');
                        if (lastDot > 0)
                        {
                            string sub = str.Substring(0, lastDot + 1);
                            if (!subnets.Contains(sub)) subnets.Add(sub);
                        }
                    }
                }
                if (!subnets.Contains("192.168.1.")) subnets.Add("192.168.1.");
                if (!subnets.Contains("192.168.0.")) subnets.Add("192.168.0.");
                if (!subnets.Contains("10.0.0.")) subnets.Add("10.0.0.");

                object lockObj = new object();
                var threads = new System.Collections.Generic.List<Thread>();

                foreach (string subnet in subnets)
                {
                    // Spawn 254 parallel background threads for this subnet
                    for (int i = 1; i <= 254; i++)
                    {
                        // Copying into a per-iteration local gives each closure its own address;
                        // the for-loop variable i is a single variable shared by all iterations
                        // and would otherwise be read after it changed.
                        string targetIp = subnet + i;
                        Thread t = new Thread(() => {
                            // Threads that start after a hit return without connecting. The check
                            // inside the lock keeps the first responder if several hosts answer.
                            if (foundIp != null) return;
                            if (CheckPort(targetIp, 3000, 600))
                            {
                                lock (lockObj)
                                {
                                    if (foundIp == null) foundIp = targetIp;
                                }
                            }
                        });
                        // Background threads do not keep the process alive; probes still running
                        // after the wait below carry on while the menu is shown.
                        t.IsBackground = true;
                        threads.Add(t);
                        t.Start();
                    }
                }

                // Block for max 2 seconds for the first thread to find it
                int waited = 0;
                // Polls every 50 ms for at most 2000 ms (40 sleeps). Each probe may itself take up
                // to 600 ms, so a host that answers after the window closes is not used.
                while (foundIp == null && waited < 2000)
                {
                    Thread.Sleep(50);
                    waited += 50;
                }

                if (foundIp != null)
                {
                    serverIp = foundIp;
                    Console.ForegroundColor = ConsoleColor.Green;
                    Console.WriteLine("Found at " + serverIp);
                    Console.ResetColor();
                    return;
                }
            }
            catch
            {
            }

            // Reached when nothing answered, or when any step above threw (for example, the DNS
            // lookup or the file read), since the empty catch falls through to here.
            serverIp = "127.0.0.1";
            Console.ForegroundColor = ConsoleColor.Yellow;
            Console.WriteLine("Default: " + serverIp + " (Press C to change if server is on another PC)");
            Console.ResetColor();
        }

        /// <summary>
        /// Returns true only if a TCP connect completes within timeoutMs. A refused connection
        /// makes EndConnect throw, which the catch turns into false. Disposing the client closes
        /// the probe connection at once. The host may be a name or an address.
        /// </summary>
        private static bool CheckPort(string host, int port, int timeoutMs)
        {
            try
            {
                using (var client = new TcpClient())
                {
                    var result = client.BeginConnect(host, port, null, null);
                    bool success = result.AsyncWaitHandle.WaitOne(timeoutMs);
                    if (success) client.EndConnect(result);
                    return success;
                }
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Deletes a file named "Google Chrome.lnk" from the user and all-users desktops. Missing
        /// folders are skipped, and each delete has its own catch so a failure on one desktop does
        /// not stop the other.
        /// </summary>
        private static void CleanRogueChromeShortcuts()
        {
            try
            {
                string[] desktopPaths = new string[]
                {
                    Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),
                    Environment.GetFolderPath(Environment.SpecialFolder.CommonDesktopDirectory)
                };
                foreach (string desktop in desktopPaths)
                {
                    if (string.IsNullOrEmpty(desktop) || !Directory.Exists(desktop)) continue;
                    string rogueShortcut = Path.Combine(desktop, "Google Chrome.lnk");
                    if (File.Exists(rogueShortcut))
                    {
                        try { File.Delete(rogueShortcut); } catch { }
                    }
                }
            }
            catch { }
        }

        private static void CreateShortcutAndLaunch(string name, string url, string iconName)
        {
            string desktop = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
            string shortcutPath = Path.Combine(desktop, name + ".lnk");

            // Find Chrome or Edge
            string browser = FindBrowser();
            // One profile folder is shared by every station on this machine and kept apart from
            // the user's normal browser profile. --app opens the page without browser chrome, and
            // --kiosk-printing prints without a dialog.
            string kioskProfile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ImpossiblePOS\\KioskProfile");
            string args = "--user-data-dir=\"" + kioskProfile + "\" --app=\"" + url + "\" --kiosk --start-fullscreen --kiosk-printing --disable-http-cache";

            // Ensure AppData Icons folder exists
            string appIconsDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ImpossiblePOS\\Icons");
            // CreateDirectory also creates the parent folder, which the later write of
            // server_ip.txt depends on, so this step must come before that write.
            if (!Directory.Exists(appIconsDir)) Directory.CreateDirectory(appIconsDir);
            string destIcon = Path.Combine(appIconsDir, iconName);

            // Copy the icon from the setup folder, or download it from the server if it is not there
            string sourceFolder = AppDomain.CurrentDomain.BaseDirectory;
            string sourceIcon = Path.Combine(sourceFolder, "Icons", iconName);
            // The icon is looked for in an Icons subfolder beside the executable, then in the
            // executable's folder, then downloaded from the server. If the download fails there is
            // no icon, and the shortcut keeps the browser's own.
            if (!File.Exists(sourceIcon)) sourceIcon = Path.Combine(sourceFolder, iconName);

            if (File.Exists(sourceIcon))
            {
                // Overwrites any earlier copy so a changed icon file replaces the old one.
                try { File.Copy(sourceIcon, destIcon, true); } catch { }
            }
            else
            {
                try
                {
                    using (var wc = new WebClient())
                    {
                        wc.DownloadFile("http://" + serverIp + ":3000/icons/" + iconName, destIcon);
                    }
                }
                catch { }
            }

            // Save active Server IP to persistent .NET AppData config file so discovery always remembers your LAN IP!
            try
            {
                string savedIpFile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ImpossiblePOS\\server_ip.txt");
                File.WriteAllText(savedIpFile, serverIp);
            }
            catch { }

            // Create shortcut using WScript.Shell COM object
            var wshType = Type.GetTypeFromProgID("WScript.Shell");
            // If WScript.Shell is not registered no shortcut is made, but the browser is still
            // launched below.
            if (wshType != null)
            {
                dynamic wsh = Activator.CreateInstance(wshType);
                // The .lnk path comes from the station name on the current user's desktop, so
                // installing the same station again reuses the same path.
                dynamic shortcut = wsh.CreateShortcut(shortcutPath);
                shortcut.TargetPath = browser;
                shortcut.Arguments = args;
                shortcut.Description = name;
                // IconLocation is only set when the icon actually landed in app data.
                if (File.Exists(destIcon)) shortcut.IconLocation = destIcon;
                shortcut.Save();

                // Notify the shell so Windows picks up the new icon
                try { SHChangeNotify(0x08000000, 0, IntPtr.Zero, IntPtr.Zero); } catch { }
                Console.ForegroundColor = ConsoleColor.Cyan;
                Console.WriteLine("Created Desktop Shortcut with official icon: " + shortcutPath);
                Console.ResetColor();
            }

            // Cleanup runs before the launch and again 1.2 s after it, so such a shortcut
            // appearing while the browser starts is also removed.
            CleanRogueChromeShortcuts();

            // Launch the browser immediately
            try
            {
                // When FindBrowser returns the bare "msedge.exe", starting it depends on the
                // system resolving that name. A failure is printed and the method still finishes.
                Process.Start(browser, args);
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error launching browser: " + ex.Message);
            }

            Thread.Sleep(1200);
            CleanRogueChromeShortcuts();
        }

        /// <summary>
        /// Checks Edge in Program Files (x86) then Program Files, and then Chrome in Program Files
        /// then Program Files (x86). It falls back to the bare executable name without checking
        /// that it exists.
        /// </summary>
        private static string FindBrowser()
        {
            // Check Edge first (pre-installed)
            string edge = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), "Microsoft\\Edge\\Application\\msedge.exe");
            if (File.Exists(edge)) return edge;

            edge = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Microsoft\\Edge\\Application\\msedge.exe");
            if (File.Exists(edge)) return edge;

            // Check Chrome
            string chrome = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Google\\Chrome\\Application\\chrome.exe");
            if (File.Exists(chrome)) return chrome;

            chrome = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), "Google\\Chrome\\Application\\chrome.exe");
            if (File.Exists(chrome)) return chrome;

            return "msedge.exe";
        }
    }
}
