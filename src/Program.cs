/*
 * Replaces the program directory's files with any newer copies waiting in its "temp" subfolder,
 * then launches the program named in the client's config. Main first kills every running
 * RenveNix.SmartClient process so its files can be overwritten, then moves each file across and
 * removes the temp folder. Either stage that throws appends the exception message to a log file
 * beside the executable. The launch stage runs whether or not the update stage failed, and
 * GetStartAPP supplies the name to launch.
 */
using System;
using System.IO;
using System.Reflection;
using System.Xml;
using System.Diagnostics;
using System.Threading;

namespace RenveNix.SmartClientAutoCopy
{
    class Program
    {
        /// <summary>
        /// 将temp文件夹中的文件移动到应用程序的目录
        /// </summary>
        /// <param name="args"></param>
        static void Main(string[] args)
        {
            //程序路径
            string appPath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            //update文件夹路径
            string updatePath = appPath + "\\temp";
            try
            {
                //如果update文件夹存在则开始移动文件
                if (Directory.Exists(updatePath))
                {
                    // Each running client is ended first, so that it releases the files it holds;
                    // Close then releases this process's handle to it.
                    Process[] clientProcesses = Process.GetProcessesByName("RenveNix.SmartClient");
                    for (int p = 0; p < clientProcesses.Length; p++)
                    {
                        //结束客户端进程
                        clientProcesses[p].Kill();
                        //释放客户端进程的句柄
                        clientProcesses[p].Close();
                    }
                    Thread.Sleep(1000);//等待1秒，否则会无法移动update文件夹中的文件

                    DirectoryInfo updateDir = new DirectoryInfo(updatePath);
                    // Only files directly inside temp are moved; any subfolders are not copied and
                    // are removed by the recursive delete below.
                    FileInfo[] updateFiles = updateDir.GetFiles();
                    for (int i = 0; i < updateFiles.Length; i++)
                    {
                        // Clearing the read-only flag before the move means the moved file stays
                        // writable, so a later run can delete it when replacing it.
                        updateFiles[i].IsReadOnly = false;
                        //将update文件夹中的文件直接覆盖至应用程序的目录中
                        if (File.Exists(appPath + "\\" + updateFiles[i].Name)) File.Delete(appPath + "\\" + updateFiles[i].Name);
                        // MoveTo throws if the target already exists, which is why the old file is
                        // deleted first; for example, temp\Client.dll ends up as
                        // appPath\Client.dll.
                        updateFiles[i].MoveTo(appPath + "\\" + updateFiles[i].Name);
                    }
                    //文件移动完成后删除update文件夹
                    updateDir.Delete(true);
                }
            }
            catch (Exception ex)
            {
                //存放于程序文件夹中的自动更新程序日志.log文件中
                string path = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + "\\自动更新程序日志.log";
                //文件不存在时创建文件
                if (!File.Exists(path)) { using (File.Create(path)) { } }
                // The second argument opens the log in append mode, and Encoding.Default writes in
                // the system's ANSI code page; only the message is kept, not the stack trace.
                using (StreamWriter sw = new StreamWriter(path, true, System.Text.Encoding.Default))
                {
                    sw.WriteLine(ex.Message);
                }
            }
            //启动配置文件中指定的程序
            try
            {
                string appName = GetStartAPP();
                // An empty name, returned when the key or its value is absent, skips the launch; a
                // missing config file throws instead and is logged below.
                if (!string.IsNullOrEmpty(appName))
                {
                    Process clientProcess = new Process();
                    // The configured value is joined to the program directory, so it is read as a
                    // path relative to that directory.
                    clientProcess.StartInfo.FileName = appPath + "\\" + GetStartAPP();
                    clientProcess.StartInfo.Arguments = "0";
                    clientProcess.Start();
                }
            }
            catch (Exception ex)
            {
                //存放于程序文件夹中的自动更新程序日志.log文件中
                string path = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + "\\自动更新程序日志.log";
                //文件不存在时创建文件
                if (!File.Exists(path)) { using (File.Create(path)) { } }
                using (StreamWriter sw = new StreamWriter(path, true, System.Text.Encoding.Default))
                {
                    sw.WriteLine(ex.Message);
                }
            }
        }
        /// <summary>
        /// Loads RenveNix.SmartClient.exe.config from the program directory and returns the value
        /// attribute of the add element keyed StartAPP, or "" when that element or attribute is
        /// absent.
        /// </summary>
        public static string GetStartAPP()
        {
            //程序路径
            string appPath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            XmlDocument doc = new XmlDocument();
            string filePath = appPath + "\\RenveNix.SmartClient.exe.config";
            doc.Load(filePath);
            XmlNode appSettingsNode = doc.SelectSingleNode("//appSettings");
            // The leading // searches the whole document, not only under appSettings, and
            // appSettingsNode being null throws.
            XmlNode startAppNode = appSettingsNode.SelectSingleNode("//add[@key= 'StartAPP']");
            // The Attributes indexer gives null for a missing attribute, so both checks are needed
            // before reading Value.
            if (startAppNode != null && startAppNode.Attributes["value"] != null)
                return startAppNode.Attributes["value"].Value;
            return "";
        }
    }
}
