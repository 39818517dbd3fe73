/*
 * Entry point that passes this assembly's folder, a module key, the UI library name and the
 * arguments to UIStarter.UpdateAndStart, returning its exit code or -1 after reporting an error.
 */
using System;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using Dorlevex.GisGkh.UIStarter;

namespace Dorlevex.KvpGisGkhSync
{
    internal static class KvpClientStarter
    {
        /// <summary>
        /// Windows Forms, including the error MessageBox, needs a single-threaded apartment.
        /// </summary>
        [STAThread]
        static int Main(string[] args)
        {
            //Размещение текущей библиотеки
            var dir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);

            try
            {
                return UIStarter.UpdateAndStart("KVPClient2", dir, "Dorlevex.GisGkhUI.dll", args);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Ошибка запуска главного окна модуля: " + ex.Message);
                // Any exception, whatever its type, ends as exit code -1.
                Environment.ExitCode = -1;

                return Environment.ExitCode;
            }
        }
    }
}
