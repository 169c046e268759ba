/*
 * Tests the helper library's debug logging, log archiving and purging, product log records and
 * compression, partly through Program's Log and ProductLog. Debugger keeps its settings in static
 * state. The constructor, which xUnit runs once per test, therefore resets them through the
 * non-public SetSettings with a new DebugSettings, and one test resets them again between two
 * runs. Log files go to fresh temporary folders, and product log records go to an in-memory
 * OrganizationService.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using ALVORIA.CrmDataProvider.BrimeZa;
using ALVORIA.Plugins;
using CrmPlatform;
using Example;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;
using Xunit;

namespace RevertExtractionOnline.Tests
{
    /// <summary>
    /// The helper library: debug logging, log archives, product logs and compression. Each test
    /// starts with the debug settings of a new process.
    /// </summary>
    public class LibraryTests
    {
        public LibraryTests()
        {
            NewProcess();
        }

        private static void NewProcess()
        {
            // GetMethod returns null if SetSettings is missing or renamed. Invoke then throws
            // NullReferenceException, failing every test in the constructor.
            typeof(Debugger).GetMethod("SetSettings", BindingFlags.Static | BindingFlags.NonPublic).Invoke(null, new object[] { new DebugSettings() });
        }

        private static string Entry(string zipFile, string entryName)
        {
            // GetEntry gives null for a missing entry name, which makes Open throw
            // NullReferenceException. Both the reader and the archive are disposed.
            using (var zip = ZipFile.OpenRead(zipFile))
            using (var reader = new StreamReader(zip.GetEntry(entryName).Open()))
            {
                return reader.ReadToEnd();
            }
        }

        [Fact]
        public void MemberDebuggerWritesItsLinesIntoOneLogFile()
        {
            var folder = RevertTests.NewFolder();
            Debugger.DebugFolderLocation = folder;
            Debugger.DebuggingIsActive = true;

            var debugger = Debugger.UserDebuggerWithSpecificLogFile("member.log").StartMemberDebugging("Run", "starting");
            debugger.Information("working");
            debugger.StopMemberDebugging();

            var file = Assert.Single(Directory.GetFiles(Path.Combine(folder, "logs")));
            // The expected name is the given file name's stem, Debugger.Identity and six digits,
            // in a logs subfolder of the debug folder.
            Assert.Matches("^member_" + Regex.Escape(Debugger.Identity) + @"_\d{6}\.log$", Path.GetFileName(file));
            var lines = File.ReadAllLines(file).Where(line => line.Length > 0).ToArray();
            // The lines are comma-separated. Field 1 is the entry kind padded with underscores to
            // twelve characters, and field 3 is the message. So the start line carries starting
            // and the information line carries working.
            Assert.Equal(new[] { "StartBlock__", "Information_", "EndBlock____" }, lines.Select(line => line.Split(',')[1]));
            Assert.Equal(new[] { "starting", "working" }, lines.Take(2).Select(line => line.Split(',')[3]));
        }

        [Fact]
        public void LinesReachSubscribersAndTheNextRunArchivesTheEarlierLog()
        {
            var folder = RevertTests.NewFolder();
            var output = new StringWriter();
            Program.Log(folder, "trace.log", new[] { "first run" }, output);
            Assert.Contains(",first run,", output.ToString());
            var earlier = Assert.Single(Directory.GetFiles(Path.Combine(folder, "logs")));

            // The reset makes the second run start like a new process. The test expects the
            // earlier log to be zipped at that point, beside itself under the same name, and a new
            // log to be begun.
            NewProcess();
            Program.Log(folder, "trace.log", new[] { "second run" }, new StringWriter());

            Assert.Contains("first run", Entry(Path.ChangeExtension(earlier, ".zip"), Path.GetFileName(earlier)));
            var log = Assert.Single(Directory.GetFiles(Path.Combine(folder, "logs"), "*.log"));
            Assert.DoesNotContain("first run", File.ReadAllText(log));
        }

        [Fact]
        public void ZipLogFileZipsTheLogBesideItselfOnce()
        {
            var log = Path.Combine(RevertTests.NewFolder(), "service_root_101010.log");
            File.WriteAllText(log, "a line");
            var expired = Path.Combine(Path.GetDirectoryName(log), "service_root_090909.zip");
            File.WriteAllText(expired, string.Empty);
            File.SetLastWriteTimeUtc(expired, DateTime.UtcNow.AddDays(-40));

            Assert.True(ZipFunctions.ZipLogFile(log));
            Assert.Equal("a line", Entry(Path.ChangeExtension(log, ".zip"), "service_root_101010.log"));
            Assert.False(File.Exists(expired));
            Assert.False(ZipFunctions.ZipLogFile(log));
        }

        [Fact]
        public void PurgeRemovesOnlyExpiredArchivesOfTheSameLogFamily()
        {
            var folder = RevertTests.NewFolder();
            Func<string, int, string> archive = (name, daysOld) =>
            {
                var file = Path.Combine(folder, name);
                File.WriteAllText(file, string.Empty);
                File.SetLastWriteTimeUtc(file, DateTime.UtcNow.AddDays(-daysOld));
                return file;
            };
            var expired = archive("ServiceDebug_0101.zip", 40);
            var recent = archive("ServiceDebug_0102.zip", 2);
            var otherFamily = archive("OtherDebugLog_0101.zip", 40);
            // MaximumZipFileAgeInDays is a static setting. The 40-day archive is past it and the
            // 2-day one is not. The archive whose name before the underscore differs is expected
            // to stay whatever its age.
            Debugger.MaximumZipFileAgeInDays = 30;

            ZipFunctions.PurgeDebugFolder(folder, "ServiceDebug_0103.log");

            Assert.False(File.Exists(expired));
            Assert.True(File.Exists(recent));
            Assert.True(File.Exists(otherFamily));
        }

        [Fact]
        public void ProductLogStoresTheCollectedDebugLinesWhenLoggingIsOn()
        {
            var output = new StringWriter();

            // The expected record name and subject are fixed by the library and do not come from
            // these arguments.
            Program.ProductLog("TRUE", new[] { "order 42 imported" }, output);

            Assert.Contains("alvoria_name: Revert_Extraction_OnlinePlugin", output.ToString());
            Assert.Contains("alvoria_subject: ALVORIA.CrmDataProvider.BrimeZa.RevertExtractionOnline", output.ToString());
            Assert.Contains(",order 42 imported,", output.ToString());
        }

        [Fact]
        public void RequestLoggerGoesWithItsRequest()
        {
            WeakReference request = null;
            var oneLogger = false;
            // On a thread of its own, so that no stack slot of this one still holds the request.
            var thread = new Thread(() =>
            {
                var pd = new PluginData(new OrganizationService());
                // Asking twice for the same request must give the same debugger. Once the thread
                // ends, nothing else refers to the request, so the library's hold on its debugger
                // must not keep the request alive.
                oneLogger = Debugger.PluginDebuggerNoSandbox(pd) == Debugger.PluginDebuggerNoSandbox(pd);
                request = new WeakReference(pd);
            });
            thread.Start();
            thread.Join();

            // The sequence collect, run finalizers, collect again also reclaims objects that
            // finalizers released, before IsAlive is checked.
            GC.Collect();
            GC.WaitForPendingFinalizers();
            GC.Collect();

            Assert.True(oneLogger);
            Assert.False(request.IsAlive);
        }

        [Fact]
        public void ReadLogStatusIsTrueOnlyForExactlyOneTrueSetting()
        {
            var debugger = Debugger.UserDebuggerWithSpecificLogFile("status.log").StartMemberDebugging("Status", null);

            // Only a single row equal to true, in any letter case, counts. A false row gives false
            // with or without a debugger, and two true rows give false too.
            Assert.True(General.ReadLogStatus(Program.LoggingSettings("TRUE"), null));
            Assert.False(General.ReadLogStatus(Program.LoggingSettings("false"), null));
            Assert.False(General.ReadLogStatus(Program.LoggingSettings("false"), debugger));
            Assert.False(General.ReadLogStatus(Program.LoggingSettings("true", "true"), null));
        }

        [Fact]
        public void WriteLogtoEntitySplitsLongTextIntoNumberedRecords()
        {
            var service = new OrganizationService();
            // 200001 characters in all: two blocks of 100000 and one more.
            var text = new StringBuilder(new string('x', 100000) + new string('y', 100000) + "z");

            General.WriteLogtoEntity(service, text, "Product", Guid.NewGuid(), "00000000000000000001", 3, "Plugin", false);

            var records = service.RetrieveMultiple(new QueryExpression("alvoria_productlog") { ColumnSet = new ColumnSet(true) }).Entities;
            // The first record's subject is the plugin name and log counter, Plugin_3, and each
            // further part adds :1, :2. The builder is expected to be empty afterwards.
            Assert.Equal(new[] { "Plugin_3", "Plugin_3:1", "Plugin_3:2" }, records.Select(record => record["alvoria_subject"]));
            Assert.Equal(new[] { 100000, 100000, 1 }, records.Select(record => ((string)record["alvoria_description"]).Length));
            Assert.Equal(0, text.Length);
        }

        [Fact]
        public void DecompressGivesBackTheCompressedText()
        {
            // Letters from several scripts plus a long run of digits, so that both the encoding
            // and a longer input make the round trip.
            var text = "Grüße aus Köln — 東京 " + string.Concat(Enumerable.Range(0, 2000));

            Assert.Equal(text, General.Decompress(General.Compress(text)));
        }
    }
}
