/*
 * Sets up application configuration and FirmContext, then runs MainForm until it closes.
 */
namespace fenlevex
{
  
    static class Program
    {
        [STAThread]
        static void Main()
        {
            ApplicationConfiguration.Initialize();
            FirmContext.Initialize();
            Application.Run(new MainForm());
        }
    }
}
