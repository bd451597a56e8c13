using System;
using System.Windows.Forms;
using DraveBex.DraveBexPipe;
using System.Diagnostics;
using System.IO;

namespace DraveBex.iCloudProcess
{
    static class Program
    {
		public static MainForm MainPage;
        /// <summary>
        /// 应用程序的主入口点。
        /// </summary>
        [STAThread]
		static void Main(string[] args)
		{
			try
			{
				// Logging is set up first so the constructors that run afterwards can trace.
				InitialLog();
				Application.EnableVisualStyles();
				//设置所有的文字控件的rendering
				Application.SetCompatibleTextRenderingDefault(false);

				MainPage = new MainForm();
				Application.Run(MainPage);
			}
			catch (Exception ex)
			{
				Trace.WriteLine("Main:" + ex.Message);
				Application.Exit();
			}
		}

		private static void InitialLog()
		{
			try
			{
				// Builds and creates the same folder as AppDataFolder, so the first start logs too; if
				// the listener cannot open the file, logging is silently skipped.
				string appDataFolder = System.Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
				appDataFolder = System.IO.Path.Combine(appDataFolder, Application.CompanyName);
				appDataFolder = System.IO.Path.Combine(appDataFolder, @"dr.fone\log\Recovery");
				Directory.CreateDirectory(appDataFolder);
				string logFile = string.Format(@"{0}\iCloudProcess.log", appDataFolder);

				Trace.AutoFlush = true;
				TimeTextWriterTraceListener tl = new TimeTextWriterTraceListener(logFile);
				tl.TraceOutputOptions |= System.Diagnostics.TraceOptions.DateTime;
				System.Diagnostics.Trace.Listeners.Add(tl);
			}
			catch { }
		}
    }
}
