// Stand-in for the PBX (an SMG node): console start of PbxServer.
// Usage: PbxStandIn <port> [--site N] [--cluster N] [--vm NUMBER] [--set N] [--answer-delay MS]
// then typed lines (see PbxServer.Command, README).
using System;

namespace PbxStandIn
{
    /// <summary>
    /// Starts PbxServer on the port given as the first argument, or exits with 2 if it is missing
    /// or not a number. It then applies the option pairs and passes each non-blank input line to
    /// Command until input ends, then stops the server.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length < 1 || !int.TryParse(args[0], out int port))
            {
                Console.Error.WriteLine("usage: PbxStandIn <port> [--site N] [--cluster N] [--vm NUMBER] [--set N] [--answer-delay MS]");
                return 2;
            }
            PbxServer pbx = new PbxServer();
            for (int i = 1; i + 1 < args.Length; i += 2)
            {
                switch (args[i])
                {
                    case "--site": pbx.Site = int.Parse(args[i + 1]); break;
                    case "--cluster": pbx.Cluster = int.Parse(args[i + 1]); break;
                    case "--vm": pbx.VmNumber = args[i + 1]; break;
                    case "--set": pbx.MonitoredSet = int.Parse(args[i + 1]); break;
                    case "--answer-delay": pbx.AnswerDelayMs = int.Parse(args[i + 1]); break;
                }
            }
            pbx.Start(port);
            Console.WriteLine("PBX stand-in listening on 127.0.0.1:{0} (site {1}.{2})", pbx.Port, pbx.Site, pbx.Cluster);
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                if (line.Trim().Length > 0 && !pbx.Command(line))
                    Console.WriteLine("unknown command: {0}", line);
            }
            pbx.Stop();
            return 0;
        }
    }
}
