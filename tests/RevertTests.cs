/*
 * Runs the workflow step end to end through Program's AddEmail, AddAnnotation and RunStep against
 * the in-memory OrganizationService, then checks the annotation the step left. Files come from
 * three places: a docs folder in a new working directory per test, a backup share handed to
 * DownloadBackupApp, and a SharePointServer on a free loopback port. The backup app and the server
 * are started once for the process. Dispose restores the previous working directory, and each
 * trace line is stamped with the user the process runs as.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text;
using CrmPlatform;
using DownloadBackup;
using Example;
using Microsoft.Win32;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;
using Xunit;

namespace RevertExtractionOnline.Tests
{
    /// <summary>
    /// The workflow step as the CRM platform runs it, each test in a working folder of its own.
    /// </summary>
    public class RevertTests : IDisposable
    {
        /// <summary>
        /// Static fields initialize in the order they are written, so Port is set before SignIn
        /// uses it. Share and Site are each one folder for the whole process.
        /// </summary>
        private static readonly string Share = NewFolder();
        private static readonly string Site = NewFolder();
        private static readonly int Port = FreePort();
        private static readonly string SignIn = "http://127.0.0.1:" + Port + "/extSTS.srf";
        // Markup characters, which the token request must carry as text.
        private const string SitePassword = "S3cret&<!>";
        /// <summary>
        /// Lazy&lt;T&gt; by default runs the start-up once, even when test instances are built on
        /// several threads. Every constructor reads Value, so both services are up before any test
        /// runs.
        /// </summary>
        private static readonly Lazy<bool> Services = new Lazy<bool>(() =>
        {
            DownloadBackupApp.Start(Share);
            new SharePointOnline.SharePointServer(Port, Site, "alice@contoso.example", SitePassword).Start();
            return true;
        });

        private readonly string previousFolder = Environment.CurrentDirectory;
        private readonly OrganizationService service = new OrganizationService();
        private readonly StringWriter trace = new UserStampedWriter();
        /// <summary>
        /// The user is captured before each test so tests can check that the process runs as the
        /// same user after any impersonation.
        /// </summary>
        private readonly string self = WindowsIdentity.GetCurrent().Name;

        public RevertTests()
        {
            Assert.True(Services.Value);
            Environment.CurrentDirectory = NewFolder();
            Directory.CreateDirectory("docs");
        }

        public void Dispose()
        {
            Environment.CurrentDirectory = previousFolder;
        }

        internal static string NewFolder()
        {
            var folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            return folder;
        }

        [DllImport("libc")]
        private static extern int chmod(string path, int mode);

        private static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        /// <summary>
        /// The MSOPassword setting as the CRM holds it for the online site's user.
        /// </summary>
        private static string MsoPassword(string password)
        {
            // The setting is site address|user|Base64 of the UTF-16 password, then Base64 of that
            // whole text in UTF-8, written backwards. A Base64 text ending in == therefore starts
            // with == after reversal.
            var setting = "http://127.0.0.1:" + Port + "|alice@contoso.example|" + Convert.ToBase64String(Encoding.Unicode.GetBytes(password));
            return "MSOPassword=" + new string(Convert.ToBase64String(Encoding.UTF8.GetBytes(setting)).Reverse().ToArray());
        }

        private Entity Revert(string fileName, string location, params string[] settings)
        {
            var email = Program.AddEmail(service, settings);
            var annotation = Program.AddAnnotation(service, email, fileName, location);
            Program.RunStep(service, email, trace);
            return service.Retrieve("annotation", annotation, new ColumnSet(true));
        }

        private static string Body(Entity annotation)
        {
            return Encoding.UTF8.GetString(Convert.FromBase64String((string)annotation["documentbody"]));
        }

        private static string Describe(Entity annotation)
        {
            return string.Join(";", annotation.Attributes.Select(a => a.Key + "=" + a.Value));
        }

        [Fact]
        public void FilePathLocationRestoresTheDocumentAndLeavesOtherAttachments()
        {
            File.WriteAllText("docs/report.pdf", "the report");
            var email = Program.AddEmail(service);
            // Both annotations carry the same location. Only the one named with .solwrk is
            // expected to be restored: it loses that suffix and its flag turns to false, while the
            // other stays exactly as before.
            var extracted = Program.AddAnnotation(service, email, "report.pdf.solwrk", "http://docs/report.pdf");
            var other = Program.AddAnnotation(service, email, "notes.txt", "http://docs/report.pdf");
            var otherBefore = Describe(service.Retrieve("annotation", other, new ColumnSet(true)));

            Program.RunStep(service, email, trace);

            var restored = service.Retrieve("annotation", extracted, new ColumnSet(true));
            Assert.Equal("report.pdf", restored["filename"]);
            Assert.Equal("the report", Body(restored));
            Assert.Equal("false", restored["alvoria_backedupexternally"]);
            Assert.Equal(otherBefore, Describe(service.Retrieve("annotation", other, new ColumnSet(true))));
        }

        [Fact]
        public void CredentialsInTheLocationSettingReadTheFileAsThatUser()
        {
            File.WriteAllText("docs/contract.txt", "signed");

            var restored = Revert("contract.txt.solwrk", "http://docs/contract.txt", @"MSOLocation=credentialsstring|WORKGROUP\nobody;spPassword|secret");

            Assert.Equal("signed", Body(restored));
            Assert.Contains("nobody: File has been retrieved locally.", trace.ToString());
            Assert.Equal(self, WindowsIdentity.GetCurrent().Name);

            File.WriteAllText("docs/private.txt", "root only");
            // Mode 600 in octal leaves the file readable by its owner only, so the impersonated
            // user fails. The annotation stays as it was, the trace names
            // UnauthorizedAccessException, and the process is back to its own user.
            chmod("docs/private.txt", Convert.ToInt32("600", 8));
            var unread = Revert("private.txt.solwrk", "http://docs/private.txt", @"MSOLocation=credentialsstring|WORKGROUP\nobody;spPassword|secret");

            Assert.Equal("private.txt.solwrk", unread["filename"]);
            Assert.Contains("UnauthorizedAccessException", trace.ToString());
            Assert.Equal(self, WindowsIdentity.GetCurrent().Name);
        }

        [Fact]
        public void UnknownUserIsNotImpersonatedAndTheStepReadsTheFileAsItself()
        {
            File.WriteAllText("docs/contract.txt", "signed");

            // A failed logon is traced, and the step goes on as the process user. No undo line
            // appears because nothing was impersonated.
            var restored = Revert("contract.txt.solwrk", "http://docs/contract.txt", @"MSOLocation=credentialsstring|WORKGROUP\nosuchuser;spPassword|secret");

            Assert.Equal("signed", Body(restored));
            Assert.Contains(@"Logon failed for WORKGROUP\nosuchuser", trace.ToString());
            Assert.Contains(self + ": File has been retrieved locally.", trace.ToString());
            Assert.DoesNotContain("Undoing impersonation", trace.ToString());
        }

        [Fact]
        public void FileThatIsNotFoundComesThroughTheBackupApp()
        {
            var name = Guid.NewGuid().ToString("N") + ".txt";
            Directory.CreateDirectory(Path.Combine(Share, "archive"));
            File.WriteAllText(Path.Combine(Share, "archive", name), "from the share");

            // CreateSubKey opens the key or creates it. Its value names are taken before the step
            // so the test can check that the step leaves no new ones.
            var requests = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\ALVORIA CRM\BrimeZa Workflow\DownloadBackup");
            var earlierRequests = requests.GetValueNames();

            // The working folder has no archive folder, so the first file can only come from the
            // share. The second file is found nowhere, so its annotation keeps its name and its
            // true flag.
            var restored = Revert(name + ".solwrk", "http://archive/" + name);
            var missing = Revert("missing.txt.solwrk", "http://archive/" + Guid.NewGuid().ToString("N") + ".txt");

            Assert.Equal(name, restored["filename"]);
            Assert.Equal("from the share", Body(restored));
            Assert.Equal("missing.txt.solwrk", missing["filename"]);
            Assert.Equal("true", missing["alvoria_backedupexternally"]);
            Assert.Empty(requests.GetValueNames().Except(earlierRequests));
        }

        [Fact]
        public void OnlineLocationSignsInAndDownloadsWithTheSessionCookies()
        {
            ManualADFS.office365STS = SignIn;
            File.WriteAllText(Path.Combine(Site, "offer.txt"), "the offer");

            // With an sv: location and the right password, the test expects a sign-in, a download
            // with the session cookies, and the trace text downloaded file.
            var restored = Revert("offer.txt.solwrk", "sv:http://127.0.0.1:" + Port + "/offer.txt", MsoPassword(SitePassword));

            Assert.Equal("offer.txt", restored["filename"]);
            Assert.Equal("the offer", Body(restored));
            Assert.Contains("downloaded file", trace.ToString());
        }

        [Fact]
        public void UnreachableSignInFallsBackToTheCredentials()
        {
            // Nothing listens on loopback port 1, so sign-in fails. The test still expects the
            // file to arrive through the user's credentials, without the downloaded file trace.
            ManualADFS.office365STS = "http://127.0.0.1:1/extSTS.srf";
            File.WriteAllText(Path.Combine(Site, "offer.txt"), "the offer");

            var restored = Revert("offer.txt.solwrk", "ov:http://127.0.0.1:" + Port + "/offer.txt", MsoPassword(SitePassword));

            Assert.Equal("the offer", Body(restored));
            Assert.DoesNotContain("downloaded file", trace.ToString());
        }

        /// <summary>
        /// Both a wrong and an empty password must leave the annotation unchanged. The trace is
        /// expected to show the HTTP request starting and a 401 from the site.
        /// </summary>
        [Theory]
        [InlineData("wrong")]
        [InlineData("")]
        public void WrongPasswordLeavesTheAnnotationAsItWas(string password)
        {
            ManualADFS.office365STS = SignIn;
            File.WriteAllText(Path.Combine(Site, "offer.txt"), "the offer");

            var restored = Revert("offer.txt.solwrk", "sv:http://127.0.0.1:" + Port + "/offer.txt", MsoPassword(password));

            Assert.Equal("offer.txt.solwrk", restored["filename"]);
            Assert.Equal("true", restored["alvoria_backedupexternally"]);
            Assert.Contains("starting HttpResponse", trace.ToString());
            Assert.Contains("(401) Unauthorized", trace.ToString());
        }

        /// <summary>
        /// Puts before each trace line the user that the process runs as.
        /// </summary>
        private class UserStampedWriter : StringWriter
        {
            /// <summary>
            /// Only WriteLine(string) is stamped, which is the call TracingService makes. The name
            /// is read at write time, so it shows which user the process runs as at that moment.
            /// </summary>
            public override void WriteLine(string value)
            {
                base.WriteLine(WindowsIdentity.GetCurrent().Name + ": " + value);
            }
        }
    }
}
