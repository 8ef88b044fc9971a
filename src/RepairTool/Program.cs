using System;
using System.IO;
using System.Diagnostics;
using System.ServiceProcess;
using Velnera.Utils;

namespace RepairTool
{
    static class Program
    {
        /// <summary>
        /// 应用程序的主入口点。
        /// </summary>
        [STAThread]
        public static void Main(string[] args)
        {
            // log4net reads its appender from RepairTool.exe.config, so failed steps are logged.
            log4net.Config.XmlConfigurator.Configure();

            // With no arguments the tool repairs interactively, prints whether it succeeded, then
            // waits for a key so the console stays open.
            if (args == null || args.Length == 0)
            {
                Console.WriteLine("......");
                bool isSucc = InstallUtils.Install();
                Console.WriteLine(isSucc ? "修复完成，请重新打开泰识图！" : "修复失败，请查看 RepairTool.log！");
                Console.ReadKey(true);
            }
            else if (args.Length == 1 && args[0].Trim().Trim('-').ToUpper() == "XP")
            {
                // Every running DwgTstTool is killed and waited for first, so its exe and the UI
                // library can be replaced by Install while no process holds them.
                Process[] items = Process.GetProcessesByName("DwgTstTool");
                foreach (Process item in items)
                {
                    item.Kill();
                    item.WaitForExit();
                }
                InstallUtils.Install();
                Process.Start(new ProcessStartInfo(Path.Combine(Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location), "DwgTstTool.exe")));
            }
            else if (string.IsNullOrEmpty(args[0]) || args[0].Trim().Trim('-').ToUpper() != "U")
            {
                InstallUtils.Install();
            }
            else
            {
                InstallUtils.UnInstall();
            }
        }
    }
}
