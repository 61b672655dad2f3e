using System.Linq;
using System.ServiceProcess;

namespace AutoUpdateService
{
    public static class Program
    {
        #region Public methods

        /// <summary>
        /// Runs the service, or with --console runs it as a console application.
        /// </summary>
        public static void Main(string[] args)
        {
            if (args.Contains("--console"))
            {
                new AutoUpdateService().RunAsConsoleApp();
                return;
            }

            ServiceBase.Run(new AutoUpdateService());
        }

        #endregion
    }
}
