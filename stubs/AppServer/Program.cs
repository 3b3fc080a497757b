// Stand-in for the application server (it can't be had). Start: dotnet run --project
// stubs/AppServer -- PORT IDLE_SECONDS. It listens on 127.0.0.1:PORT until stopped.
using System;
using System.Threading;

namespace AppServer
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            Listener listener = new Listener(int.Parse(args[0]), int.Parse(args[1]), Console.Out);
            listener.Start();
            Console.WriteLine("Listening on 127.0.0.1:" + listener.Port + ", idle timeout " + args[1] + " s");
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
