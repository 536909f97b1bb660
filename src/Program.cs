using System;
using System.Windows.Forms;

namespace IxriVan
{
    static class Program
    {
        /// <summary>
        /// Точка входа: главное окно, которое запускает HTTP-сервис.
        /// </summary>
        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new MainForm());
        }
    }
}
