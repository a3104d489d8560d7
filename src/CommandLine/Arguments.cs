using System;

namespace CommandLine
{
    public static class Arguments
    {
        /// <summary>
        /// Reads -m|--mode start|attach (default start), -p|--port N (default 8080) and --https.
        /// Other arguments are left to the host. A bad mode or port gives false, and with inConsole
        /// the reason is written to the console.
        /// </summary>
        public static bool TryGetOptions(string[] args, bool inConsole, out string mode, out ushort port, out bool https)
        {
            mode = "start";
            port = 8080;
            https = false;
            string error = null;

            for (int i = 0; i < args.Length && error == null; i++)
            {
                string value = i + 1 < args.Length ? args[i + 1] : null;
                switch (args[i])
                {
                    case "-m":
                    case "--mode":
                        if (value == "start" || value == "attach")
                            mode = value;
                        else
                            error = $"Invalid mode '{value}': use start or attach.";
                        i++;
                        break;
                    case "-p":
                    case "--port":
                        if (!ushort.TryParse(value, out port))
                            error = $"Invalid port '{value}'.";
                        i++;
                        break;
                    case "--https":
                        https = true;
                        break;
                }
            }

            if (error != null && inConsole)
                Console.WriteLine(error);
            return error == null;
        }
    }
}
