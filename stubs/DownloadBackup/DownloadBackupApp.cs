// Stand-in for the download backup app: it answers each request that the workflow step leaves
// under HKLM\SOFTWARE\ALVORIA CRM\BrimeZa Workflow\DownloadBackup (value "path|target|credentials")
// by copying that path from its share folder to the target, then sets the value to "end". Mono
// keeps the registry per process, so it runs as a background thread of the host's process.
using System.IO;
using System.Threading;
using Microsoft.Win32;

namespace DownloadBackup
{
    public static class DownloadBackupApp
    {
        public static void Start(string shareFolder)
        {
            new Thread(() => Serve(shareFolder)) { IsBackground = true }.Start();
        }

        private static void Serve(string shareFolder)
        {
            var key = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\ALVORIA CRM\BrimeZa Workflow\DownloadBackup");
            while (true)
            {
                foreach (var requestId in key.GetValueNames())
                {
                    var request = key.GetValue(requestId, string.Empty).ToString().Split('|');
                    if (request.Length < 2)
                    {
                        continue;
                    }
                    try
                    {
                        File.Copy(Path.Combine(shareFolder, request[0]), request[1], true);
                    }
                    catch (IOException)
                    {
                    }
                    // Answered even when the copy failed: the step then finds no file.
                    key.SetValue(requestId, "end");
                }
                Thread.Sleep(100);
            }
        }
    }
}
