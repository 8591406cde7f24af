using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Windows.Forms;
using SharePointLib.StandIn;
using Xunit;

namespace SharePointLib.Tests
{
    /// <summary>
    /// Each test runs the library against its own stand-in site, on a free port with a temporary
    /// folder that holds "Shared Documents/Forms/AllItems.aspx". The site knows alice:secret and
    /// takes files up to 1000 bytes. The login dialog is answered as a user would.
    /// </summary>
    public class DORRAVELSharePointTests : IDisposable
    {
        private SharePointStandIn standIn;
        private readonly string tempDirectory = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        private readonly DORRAVELSharePoint sharePoint = new DORRAVELSharePoint();
        private Timer answer;
        private int dialogsShown;
        private int countWhileShown;

        public DORRAVELSharePointTests()
        {
            Directory.CreateDirectory(tempDirectory);
        }

        private static int FreePort()
        {
            TcpListener tcp = new TcpListener(IPAddress.Loopback, 0);
            tcp.Start();
            int port = ((IPEndPoint)tcp.LocalEndpoint).Port;
            tcp.Stop();
            return port;
        }

        /// <summary>Starts a site and returns the address of its library's view page.</summary>
        private string StartSite(string anonymous)
        {
            Directory.CreateDirectory(Path.Combine(tempDirectory, "site", "Shared Documents", "Forms"));
            File.WriteAllText(Path.Combine(tempDirectory, "site", "Shared Documents", "Forms", "AllItems.aspx"), "view");
            standIn = new SharePointStandIn(Path.Combine(tempDirectory, "site"), FreePort(),
                new Dictionary<string, string> { { "alice", "secret" } }, anonymous, 1000);
            standIn.Start();
            return standIn.Address + "Shared%20Documents/Forms/AllItems.aspx";
        }

        private string Stored(string name)
        {
            return Path.Combine(tempDirectory, "site", "Shared Documents", name);
        }

        private string LocalFile(string name, byte[] content)
        {
            string path = Path.Combine(tempDirectory, name);
            File.WriteAllBytes(path, content);
            return path;
        }

        /// <summary>Answers the next login dialog with the password, or with Cancel when it is null.</summary>
        private void AnswerDialog(string password)
        {
            StopAnswering();
            answer = new Timer { Interval = 100 };
            answer.Tick += (sender, e) =>
            {
                AuthenticationDlg dlg = Application.OpenForms.OfType<AuthenticationDlg>().FirstOrDefault();
                if (dlg == null)
                {
                    return;
                }
                answer.Stop();
                dialogsShown++;
                countWhileShown = DlgCounter.displayedWindowCount;
                if (password == null)
                {
                    ((Button)dlg.Controls["btnCancel"]).PerformClick();
                    return;
                }
                dlg.Controls["txtUserName"].Text = "alice";
                dlg.Controls["txtPassword"].Text = password;
                ((Button)dlg.Controls["btnOK"]).PerformClick();
            };
            answer.Start();
        }

        private void StopAnswering()
        {
            if (answer != null)
            {
                answer.Dispose();
            }
            dialogsShown = 0;
        }

        public void Dispose()
        {
            StopAnswering();
            if (standIn != null)
            {
                standIn.Stop();
            }
            Directory.Delete(tempDirectory, true);
        }

        [Fact]
        public void ConnectTest_WindowsLoginAcceptedOnEncodedStartPageAddress()
        {
            string page = StartSite("read");
            string site = page.Replace("Shared%20Documents/Forms/AllItems.aspx", "_layouts/15/start.aspx#/Shared Documents/Forms/AllItems.aspx");
            AnswerDialog("secret");

            Assert.Equal(1, sharePoint.ConnectTest(Uri.EscapeDataString(site), IntPtr.Zero));
            Assert.Equal(ErrorID.S1, sharePoint.GetErrorID());
            Assert.Equal("接続成功", sharePoint.GetErrorMessage());
            Assert.Equal(0, dialogsShown);

            // Both the probe and the check with settled credentials release their connections, so
            // later calls to the same site don't wait for a free one.
            for (int i = 0; i < 3; i++)
            {
                Assert.Equal(1, sharePoint.ConnectTest(Uri.EscapeDataString(site), IntPtr.Zero));
                sharePoint.setCreNull();
                Assert.Equal(1, sharePoint.ConnectTest(Uri.EscapeDataString(site), IntPtr.Zero));
            }
        }

        [Fact]
        public void ConnectTest_RefusedLoginAsksThroughDialog()
        {
            string site = StartSite("none");

            AnswerDialog(null);
            Assert.Equal(-2, sharePoint.ConnectTest(site, IntPtr.Zero));
            Assert.Equal(ErrorID.E7, sharePoint.GetErrorID());

            AnswerDialog("wrong");
            Assert.Equal(-2, sharePoint.ConnectTest(site, IntPtr.Zero));
            Assert.Equal(ErrorID.E3, sharePoint.GetErrorID());
            Assert.Equal("認証失敗", sharePoint.GetErrorMessage());

            AnswerDialog("secret");
            Assert.Equal(1, sharePoint.ConnectTest(site, IntPtr.Zero));
            Assert.Equal(ErrorID.S1, sharePoint.GetErrorID());
            Assert.Equal(1, dialogsShown);
            Assert.Equal(1, countWhileShown);
            Assert.Equal(0, DlgCounter.displayedWindowCount);
        }

        [Fact]
        public void Upload_StoresAndReplacesFileInLibraryFolder()
        {
            string site = StartSite("write");

            Assert.Equal(0, sharePoint.Upload(site, LocalFile("report.txt", new byte[] { 1, 2, 3 }), IntPtr.Zero));
            Assert.Equal(ErrorID.S2, sharePoint.GetErrorID());
            Assert.Equal("Upload成功", sharePoint.GetErrorMessage());
            Assert.Equal(new byte[] { 1, 2, 3 }, File.ReadAllBytes(Stored("report.txt")));

            // The probe runs again and releases its connection before the PUT.
            sharePoint.setCreNull();
            Assert.Equal(0, sharePoint.Upload(site, LocalFile("report.txt", new byte[] { 4, 5 }), IntPtr.Zero));
            Assert.Equal(new byte[] { 4, 5 }, File.ReadAllBytes(Stored("report.txt")));

            Assert.Equal(-1, sharePoint.Upload(site, Path.Combine(tempDirectory, "missing.txt"), IntPtr.Zero));
            Assert.Equal(ErrorID.E2, sharePoint.GetErrorID());
            Assert.Equal("Upload失敗", sharePoint.GetErrorMessage());
        }

        [Fact]
        public void Credentials_KeptUntilSetCreNull()
        {
            string site = StartSite("none");
            string file = LocalFile("a.txt", new byte[] { 7 });

            AnswerDialog("secret");
            Assert.Equal(1, sharePoint.ConnectTest(site, IntPtr.Zero));
            Assert.Equal(1, dialogsShown);

            AnswerDialog("secret");
            Assert.Equal(0, sharePoint.Upload(site, file, IntPtr.Zero));
            Assert.Equal(0, dialogsShown);

            sharePoint.setCreNull();
            AnswerDialog("secret");
            Assert.Equal(0, sharePoint.Upload(site, file, IntPtr.Zero));
            Assert.Equal(1, dialogsShown);

            AnswerDialog("secret");
            Assert.Equal(0, sharePoint.Upload(site, file, IntPtr.Zero));
            Assert.Equal(0, dialogsShown);
        }

        [Fact]
        public void Upload_RefusedPutGoesToDialogOnNextCall()
        {
            string site = StartSite("read");
            string file = LocalFile("a.txt", new byte[] { 7, 8 });

            AnswerDialog("secret");
            Assert.Equal(-1, sharePoint.Upload(site, file, IntPtr.Zero));
            Assert.Equal(ErrorID.E3, sharePoint.GetErrorID());
            Assert.Equal(0, dialogsShown);

            Assert.Equal(0, sharePoint.Upload(site, file, IntPtr.Zero));
            Assert.Equal(1, dialogsShown);
            Assert.Equal(new byte[] { 7, 8 }, File.ReadAllBytes(Stored("a.txt")));
        }

        [Fact]
        public void Upload_RefusedLoginReportsCancelAndWrongPassword()
        {
            string site = StartSite("none");
            string file = LocalFile("a.txt", new byte[] { 7 });

            AnswerDialog(null);
            Assert.Equal(-2, sharePoint.Upload(site, file, IntPtr.Zero));
            Assert.Equal(ErrorID.E7, sharePoint.GetErrorID());

            AnswerDialog("wrong");
            Assert.Equal(-2, sharePoint.Upload(site, file, IntPtr.Zero));
            Assert.Equal(ErrorID.E3, sharePoint.GetErrorID());
            Assert.False(File.Exists(Stored("a.txt")));
        }

        [Fact]
        public void DeleteTempFiles_DeletesOnlyTempPrefixInSharedDocuments()
        {
            // Under Mono on Linux with MONO_IOMAP=all the shared documents folder is "/".
            string name = Path.GetRandomFileName();
            string tempFile = Path.Combine("/", "temp_" + name);
            string otherFile = Path.Combine("/", "Temp_" + name);
            File.WriteAllText(tempFile, "x");
            File.WriteAllText(otherFile, "x");
            try
            {
                sharePoint.DeleteTempFiles();
                Assert.False(File.Exists(tempFile));
                Assert.True(File.Exists(otherFile));
            }
            finally
            {
                File.Delete(tempFile);
                File.Delete(otherFile);
            }
        }

        [Fact]
        public void ErrorPaths_NoServerMissingPageAndSizeOver()
        {
            Assert.Equal(-2, sharePoint.ConnectTest("http://127.0.0.1:" + FreePort() + "/", IntPtr.Zero));
            Assert.Equal(ErrorID.EU1, sharePoint.GetErrorID());
            Assert.Equal("未知エラーを発生した", sharePoint.GetErrorMessage());

            string site = StartSite("write");
            AnswerDialog("secret");
            Assert.Equal(-2, sharePoint.ConnectTest(site.Replace("AllItems", "Missing"), IntPtr.Zero));
            Assert.Equal(ErrorID.E3, sharePoint.GetErrorID());
            Assert.Equal(0, dialogsShown);

            Assert.Equal(-1, sharePoint.Upload(site, LocalFile("big.bin", new byte[1001]), IntPtr.Zero));
            Assert.Equal(ErrorID.E5, sharePoint.GetErrorID());
            Assert.Equal("File Size Over", sharePoint.GetErrorMessage());
        }
    }
}
