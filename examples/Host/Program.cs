using System;

namespace DALVEVIK.Host
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            var host = new GameHost();
            host.StartPlugin();
            Console.WriteLine($"Plug-in started: {host.Log.Count} log lines.");
            return 0;
        }
    }
}
