using System.ServiceProcess;

namespace InvoiceService
{
    static class Program
    {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        static void Main()
        {
            // Runs one pass directly instead of through ServiceBase.Run, so OnStart and the
            // schedule are never used.
            InvoiceService service = new InvoiceService();
            service.RunBackground();
        }
    }
}
