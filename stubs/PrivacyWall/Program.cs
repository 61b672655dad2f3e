// Stand-in for the desktop application PrivacyWall, which is not part of this project: it prints the
// arguments it was started with, answers Quit on the application's named pipe with OK, and then ends.
using System;
using System.Threading;
using PrivacyWall.Common;

namespace PrivacyWall
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            Console.WriteLine("PrivacyWall started, arguments: {0}", string.Join(" ", args));

            var quit = new ManualResetEvent(false);
            var namedPipeService = new NamedPipeService(Constants.NamedPipeName);
            namedPipeService.StartListenWithResponse(message =>
            {
                if (new NamedPipeMessage(message).Type != Constants.QuitCommand)
                    return Constants.ErrorResponse;

                quit.Set();
                return Constants.SuccessResponse;
            }, Constants.NamedPipesMessageEncoding);

            quit.WaitOne();
            // Gives the listener the time to send the response before the process ends
            Thread.Sleep(500);
            Console.WriteLine("PrivacyWall quits");
        }
    }
}
