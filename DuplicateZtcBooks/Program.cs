/*
 * Registers an XML trace listener, given the application's base directory, then sets console
 * colours and runs the DeDuplicateZtcBooks form on the Windows Forms message loop until it closes.
 */
using System;
using System.IO;
using System.Data;
using System.Diagnostics;
using System.Windows.Forms;
using Dorneno.DornenoDoc.Ztc;
using Dorneno.DornenoApp;
using Dorneno.DornenoDoc;
using DataTable=System.Data.DataTable;

namespace DuplicateZtcBooks
{
    class Program
    {
        DataTable m_dtALLDuplicateBooks = new DataTable();

        Dorneno.DornenoApp.App m_App;
        /// <summary>
        /// Windows Forms needs a single-threaded apartment on the thread that runs the message
        /// loop.
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {
            Trace.Listeners.Add( new DornenoXmlTraceListener("DuplicateZTCBooks", GetBaseDirectory()));
            Console.ForegroundColor = ConsoleColor.White ;
            Console.BackgroundColor = ConsoleColor.Black ;
            // Application.Run returns when the form closes, after which the using block disposes
            // the form.
            using (DeDuplicateZtcBooks p = new DeDuplicateZtcBooks())
            {
                 Application.Run(p);
            }
        }

        private static string GetBaseDirectory()
        {
            string baseDirectory = null;

            try
            {
                // NB AppDomain.BaseDirectory also works for non-ASP.NET applications
                baseDirectory = AppDomain.CurrentDomain.BaseDirectory;
            }
            catch (Exception ex)
            {
                Trace.Write(ex);
            }

            // Covers both a thrown lookup and a null result by falling back to the temp folder.
            if (baseDirectory == null)
                baseDirectory = Path.GetTempPath();

            return baseDirectory;
        }
    }

}
