/*
 * Uploads a local file to a SharePoint folder over HTTP and tests whether a site answers,
 * recording each outcome as an ErrorID in a shared BSHSPError object. ConnectTest and Upload first
 * normalize the URL, then probe the server with the process's default Windows credentials. When
 * the probe gets an authentication-type error, they fall back to an AuthenticationDlg prompt and
 * keep the resulting credential in a field that later calls on the same instance reuse. Upload
 * sends the file with an HTTP PUT to the folder URL plus the file name and judges success by the
 * response status text. Afterwards GetErrorID and GetErrorMessage report the last recorded
 * outcome.
 */
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Web;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Collections.Generic;
using System.Linq;

namespace SharePointLib
{
    /// <summary>
    /// State is per instance: the stored credential and the re-prompt flag carry over only between
    /// calls made on the same object.
    /// </summary>
    public class DORRAVELSharePoint
    {
        // 用于获取当前窗口扩展风格的常量
        private const int GWL_EXSTYLE = -20;
        // Spyで見る工具から確認できる、WS_EX_DLGMODALFRAMEにあたる定数値
        private const int WS_EX_DLGMODALFRAME = 0x0001;
        private const int SWP_NOSIZE = 0x0001;    // 忽略指定的宽度和高度，即窗口尺寸保持不变
        private const int SWP_NOMOVE = 0x0002;    // 忽略指定的x坐标和y坐标， 即窗口位置保持不变。
        private const int SWP_NOZORDER = 0x0004;  // 忽略指定的hWndInsertAfter参数，即窗口在Z-Order顺序中的位置保持不变。
        /// <summary>
        /// Makes SetWindowPos apply a frame style change made through SetWindowLong; without it the
        /// new extended style need not show on the window.
        /// </summary>
        private const int SWP_FRAMECHANGED = 0x0020;
        /// <summary>
        /// Win32 calls used on the caller's window handle; GetWindowLong and SetWindowLong read and
        /// write the extended style as a 32-bit value.
        /// </summary>
        [DllImport("user32.dll")]
        static extern int GetWindowLong(IntPtr hwnd, int index);

        [DllImport("user32.dll")]
        static extern int SetWindowLong(IntPtr hwnd, int index, int newStyle);

        [DllImport("user32.dll")]
        static extern bool SetWindowPos(IntPtr hwnd, IntPtr hwndInsertAfter, int x, int y, int width, int height, uint flags);

        /// <summary>
        /// Public, so callers can bring their own window forward too; _ConnectTest calls it before
        /// its probe.
        /// </summary>
        [DllImport("user32.dll")]
        public static extern int SetForegroundWindow(IntPtr hwnd);

        /// <summary>
        /// Folder for the temp_ copies of server files that UploadFile downloads for comparison.
        /// The trailing backslash lets names be appended by plain concatenation, and
        /// DeleteTempFiles clears temp_ files from the same folder.
        /// </summary>
        private static string destinationDirectory = Environment.GetFolderPath(
            Environment.SpecialFolder.CommonDocuments) + "\\";
        /// <summary>
        /// Null means no working login yet, which makes ConnectTest and Upload probe first and
        /// possibly prompt. It is set to the default network credentials after a successful probe
        /// or to what the dialog returns, and reset to null on several authentication failures.
        /// </summary>
        private NetworkCredential objNetworkCredential;
        /// <summary>
        /// Last outcome of any operation; GetErrorID and GetErrorMessage read it, and some methods
        /// read it back to learn what a helper decided.
        /// </summary>
        private BSHSPError objSPError;

        /// <summary>
        /// Set when an upload whose credential came from a successful default-credential probe gets
        /// a 4xx authentication error; the next _Upload then shows the login dialog before sending.
        /// Starts false.
        /// </summary>
        private bool isNeedCheck;

        /// <summary>
        /// Starts with no credential, so the first ConnectTest or Upload probes the server before
        /// anything else.
        /// </summary>
        public DORRAVELSharePoint()
        {
            objSPError = new BSHSPError();
            objNetworkCredential = null;
        }

        /// <summary>
        /// Forgets the stored credential so the next call probes and may prompt again; isNeedCheck
        /// is left unchanged.
        /// </summary>
        public void setCreNull()
        {
            objNetworkCredential = null;
        }

        /// <summary>
        /// Probes the address with the process's default Windows credentials. Returns false only
        /// when a 4xx other than 404 comes back, which is the signal for callers to show the login
        /// dialog. Every other path returns true and leaves the real outcome in objSPError (S1 on
        /// success, otherwise E1, E3, E4 or EU1). On success it stores the default credentials as
        /// the login.
        /// </summary>
        private bool TryConnectServer(string serverAddress)
        {
            try
            {
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(serverAddress);
                request.Credentials = CredentialCache.DefaultNetworkCredentials;
                // Redirects are not followed automatically; only a 302 is followed below, once,
                // with the same default credentials on the second request.
                request.AllowAutoRedirect = false;
                HttpWebResponse response = (HttpWebResponse)request.GetResponse();
                string redirectUrl = string.Empty;
                var statusCode = response.StatusCode;
                if (statusCode == HttpStatusCode.Found)
                {
                    redirectUrl = response.Headers.Get("Location");
                    response.Close();
                    request = (HttpWebRequest)WebRequest.Create(redirectUrl);
                    request.Credentials = CredentialCache.DefaultNetworkCredentials;
                    response = (HttpWebResponse)request.GetResponse();
                    statusCode = response.StatusCode;
                }
                response.Close();
                // Statuses counted as success: 100, 101 and 200 through 206. Anything else, such
                // as a redirect status that was not followed, ends as E1.
                List<HttpStatusCode> codeList = new List<HttpStatusCode>()
                {
                    HttpStatusCode.Continue , HttpStatusCode.SwitchingProtocols,
                    HttpStatusCode.OK, HttpStatusCode.Created, HttpStatusCode.Accepted,
                    HttpStatusCode.NonAuthoritativeInformation, HttpStatusCode.NoContent,
                    HttpStatusCode.ResetContent, HttpStatusCode.PartialContent
                };

                // defult Cred (wec)
                if (codeList.Any(n => n == statusCode))
                {
                    objNetworkCredential = CredentialCache.DefaultNetworkCredentials;
                    // S1 records that the default credentials worked; _ConnectTest reads this ID
                    // back to decide its own result.
                    objSPError.ErrID = ErrorID.S1;
                    return true;
                }
                objSPError.ErrID = ErrorID.E1;
            }
            catch (WebException webExHttp)
            {
                // Status says what kind of failure happened; only ProtocolError carries an HTTP
                // status, which is parsed from the message text.
                switch (webExHttp.Status)
                {
                    case WebExceptionStatus.ProtocolError:
                        if (webExHttp.Response != null)
                        {
                            // Takes the number between the first '(' and the first ')' of the
                            // message; for "The remote server returned an error: (401)
                            // Unauthorized." this yields 401.
                            int eCode = Convert.ToInt32(webExHttp.Message.Substring(
                                webExHttp.Message.IndexOf("(") + 1,
                                webExHttp.Message.IndexOf(")") - webExHttp.Message.IndexOf("(") - 1));
                            // Redirect codes map to the generic connection error E1.
                            if ((300 <= eCode && eCode <= 305) || eCode == 307)
                            {
                                objSPError.ErrID = ErrorID.E1;
                            }
                            else if (400 <= eCode && eCode <= 417)
                            {
                                // Authentication Err
                                objNetworkCredential = null;
                                objSPError.ErrID = ErrorID.E3;
                                // 404 is recorded as E3 but returns true, so callers don't prompt;
                                // every other 4xx returns false and leads to the dialog.
                                if (eCode == 404)
                                {
                                    return true;
                                }
                                return false;
                            }
                            else if (500 <= eCode && eCode <= 505)
                            {
                                // Server Err
                                objSPError.ErrID = ErrorID.E4;
                            }
                            else
                            {
                                // Connect Err
                                objSPError.ErrID = ErrorID.E1;
                            }
                        }
                        else
                        {
                            // default Err
                            objSPError.ErrID = ErrorID.E1;
                        }
                        break;
                    // Network-level failures (connection refused, timeout, name lookup) all map to
                    // EU1.
                    case WebExceptionStatus.ConnectFailure:
                        objSPError.ErrID = ErrorID.EU1;
                        break;
                    case WebExceptionStatus.Timeout:
                        objSPError.ErrID = ErrorID.EU1;
                        break;
                    case WebExceptionStatus.NameResolutionFailure:
                        objSPError.ErrID = ErrorID.EU1;
                        break;
                    default:
                        objSPError.ErrID = ErrorID.E1;
                        break;
                }
            }
            catch
            {
                objSPError.ErrID = ErrorID.E1;
            }
            // Reached after non-success statuses and most exceptions; true here means "don't
            // prompt", not success.
            return true;
        }

        /// <summary>
        /// Same default-credential probe as TryConnectServer, but records S2 on success and E2
        /// where that method records E1, so _Upload can test for S2. The return value means the
        /// same: false only for a 4xx other than 404.
        /// </summary>
        private bool TryUpload(string serverAddress)
        {
            try
            {
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(serverAddress);
                request.Credentials = CredentialCache.DefaultNetworkCredentials;
                request.AllowAutoRedirect = false;
                HttpWebResponse response = (HttpWebResponse)request.GetResponse();
                string redirectUrl = string.Empty;
                var statusCode = response.StatusCode;
                if (statusCode == HttpStatusCode.Found)
                {
                    redirectUrl = response.Headers.Get("Location");
                    response.Close();
                    request = (HttpWebRequest)WebRequest.Create(redirectUrl);
                    request.Credentials = CredentialCache.DefaultNetworkCredentials;
                    response = (HttpWebResponse)request.GetResponse();
                    statusCode = response.StatusCode;
                }
                response.Close();
                List<HttpStatusCode> codeList = new List<HttpStatusCode>()
                {
                    HttpStatusCode.Continue , HttpStatusCode.SwitchingProtocols,
                    HttpStatusCode.OK, HttpStatusCode.Created, HttpStatusCode.Accepted,
                    HttpStatusCode.NonAuthoritativeInformation, HttpStatusCode.NoContent,
                    HttpStatusCode.ResetContent, HttpStatusCode.PartialContent
                };

                // defult Cred (wec)
                if (codeList.Any(n => n == statusCode))
                {
                    // A successful probe makes the default credentials the stored login; _Upload
                    // then marks the attempt with isTry so a later 4xx can force a prompt.
                    objNetworkCredential = CredentialCache.DefaultNetworkCredentials;
                    objSPError.ErrID = ErrorID.S2;
                    return true;
                }
                objSPError.ErrID = ErrorID.E2;
            }
            catch (WebException webExHttp)
            {
                switch (webExHttp.Status)
                {
                    case WebExceptionStatus.ProtocolError:
                        if (webExHttp.Response != null)
                        {
                            int eCode = Convert.ToInt32(webExHttp.Message.Substring(
                                webExHttp.Message.IndexOf("(") + 1,
                                webExHttp.Message.IndexOf(")") - webExHttp.Message.IndexOf("(") - 1));
                            if ((300 <= eCode && eCode <= 305) || eCode == 307)
                            {
                                objSPError.ErrID = ErrorID.E2;
                            }
                            else if (400 <= eCode && eCode <= 417)
                            {
                                // Authentication Err
                                objNetworkCredential = null;
                                objSPError.ErrID = ErrorID.E3;
                                // As in TryConnectServer, 404 skips the prompt while still
                                // recording E3.
                                if (eCode == 404)
                                {
                                    return true;
                                }
                                return false;
                            }
                            else if (500 <= eCode && eCode <= 505)
                            {
                                // Server Err
                                objSPError.ErrID = ErrorID.E4;
                            }
                            else
                            {
                                // Upload Err
                                objSPError.ErrID = ErrorID.E2;
                            }
                        }
                        else
                        {
                            objSPError.ErrID = ErrorID.E2;
                        }
                        break;
                    case WebExceptionStatus.ConnectFailure:
                        objSPError.ErrID = ErrorID.EU1;
                        break;
                    case WebExceptionStatus.Timeout:
                        objSPError.ErrID = ErrorID.EU1;
                        break;
                    case WebExceptionStatus.NameResolutionFailure:
                        objSPError.ErrID = ErrorID.EU1;
                        break;
                    default:
                        objSPError.ErrID = ErrorID.E2;
                        break;
                }
            }
            catch
            {
                objSPError.ErrID = ErrorID.E2;
            }
            return true;
        }

        /// <summary>
        /// Works in two phases: first make sure a credential is available, by prompting when a
        /// previous upload flagged it or by probing and maybe prompting when none is stored, then
        /// send the file. Returns 0 on success, -1 on failure and -2 when the credential dialog
        /// fails or is cancelled; the detailed reason is in objSPError.
        /// </summary>
        private int _Upload(string strServerAddr, string strFilePath, IntPtr hWnd)
        {
            // Becomes true only when the default-credential probe succeeded in this call; a later
            // 4xx on the upload then sets isNeedCheck.
            bool isTry = false;
            try
            {
                if (isNeedCheck)
                {
                    // token expired
                    isNeedCheck = false;
                    bool isCancel = false;
                    if (!AuthenticationDlg.GetCredentialsByWininet(ref objNetworkCredential, strServerAddr, hWnd, ref isCancel))
                    {
                        // Restoring the flag makes the following call show the dialog again.
                        isNeedCheck = true;
                        if (isCancel)
                        {
                            // canceled dlg
                            objSPError.ErrID = ErrorID.E7;
                        }
                        else
                        {
                            // Destroy Window ?
                            objNetworkCredential = CredentialCache.DefaultNetworkCredentials;
                            objSPError.ErrID = ErrorID.E3;
                        }
                        // -2 tells the caller the credential step did not finish; the file is not
                        // sent.
                        return -2;
                    }
                }
                else if (objNetworkCredential == null)
                {
                    // TryUpload returns false only for a non-404 4xx, which is when the login
                    // dialog is shown; if the dialog succeeds, execution falls through to the
                    // upload with the entered credential.
                    if (!TryUpload(strServerAddr))
                    {
                        //　Login Form Display
                        bool isCancel = false;
                        if (!AuthenticationDlg.GetCredentialsByWininet(ref objNetworkCredential, strServerAddr, hWnd, ref isCancel))
                        {
                            if (isCancel)
                            {
                                // canceled dlg
                                objSPError.ErrID = ErrorID.E7;
                            }
                            else
                            {
                                // Destroy Window ?
                                objNetworkCredential = CredentialCache.DefaultNetworkCredentials;
                                // Default credentials are stored here, so the next call neither
                                // probes nor prompts and uploads with them directly.
                                objSPError.ErrID = ErrorID.E3;
                            }
                            return -2;
                        }
                    }
                    else
                    {
                        // TryUpload returned true, but only S2 means the probe succeeded; any
                        // other recorded ID (E2, E3 for 404, E4, EU1) ends the call with -1.
                        if (objSPError.ErrID != ErrorID.S2)
                        {
                            return -1;
                        }
                        isTry = true;
                    }
                }
            }
            catch
            {
            }

            // If a stored credential already existed and no re-prompt was flagged, both branches
            // above were skipped and that credential is used as it is.
            string fileName = Path.GetFileName(strFilePath);
            // The whole file is loaded into memory and sent as one request body.
            byte[] resBytes = File.ReadAllBytes(strFilePath);
            if (resBytes == null)
            {
                objSPError.ErrID = ErrorID.E2;
                return -1;
            }
            string url = null;
            if (!string.IsNullOrEmpty(fileName))
            {
                url = strServerAddr + "/" + fileName;
            }
            else
            {
                url = strServerAddr;
            }

            try
            {
                // Adds WS_EX_DLGMODALFRAME to the caller window's extended style while keeping its
                // other bits; SetWindowPos with SWP_FRAMECHANGED then applies the frame change
                // without moving, resizing or reordering the window.
                int exStyle = GetWindowLong(hWnd, GWL_EXSTYLE);
                SetWindowLong(hWnd, GWL_EXSTYLE, exStyle | WS_EX_DLGMODALFRAME);
                SetWindowPos(hWnd, IntPtr.Zero, 0, 0, 0, 0, SWP_NOSIZE | SWP_NOMOVE | SWP_FRAMECHANGED | SWP_NOZORDER);

                // FileUpload
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
                // Default credentials after a successful probe in this or an earlier call, or
                // whatever the dialog returned.
                request.Credentials = objNetworkCredential;
                if (!string.IsNullOrEmpty(fileName))
                {
                    request.Method = "PUT";
                    // ContentLength must match the number of bytes written to the request stream
                    // below.
                    request.ContentType = "";
                    request.ContentLength = resBytes.Length;

                    using (Stream reqStream = request.GetRequestStream())
                    {
                        reqStream.Write(resBytes, 0, resBytes.Length);
                    }
                }
                string statusDescription = string.Empty;
                using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
                {
                    statusDescription = response.StatusDescription;
                }
                // Success is decided by the status description text, in any case. Only "CREATED" and
                // "OK" count.
                if (string.Equals(statusDescription, "CREATED", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(statusDescription, "OK", StringComparison.OrdinalIgnoreCase))
                {
                    objSPError.ErrID = ErrorID.S2;
                    return 0;
                }
                else
                {
                    // Upload Error
                    objSPError.ErrID = ErrorID.E2;
                    return -1;
                }
            }
            catch (WebException webExHttp)
            {
                switch (webExHttp.Status)
                {
                    case WebExceptionStatus.ProtocolError:
                        if (webExHttp.Response != null)
                        {
                            int eCode = Convert.ToInt32(webExHttp.Message.Substring(
                                webExHttp.Message.IndexOf("(") + 1,
                                webExHttp.Message.IndexOf(")") - webExHttp.Message.IndexOf("(") - 1));
                            // Statuses that arrive here as errors but are neither authentication
                            // nor server problems map to the generic upload error E2.
                            if (eCode == 100 || eCode == 101 || (202 <= eCode && eCode <= 206)
                                || (300 <= eCode && eCode <= 305) || eCode == 307)
                            {
                                objSPError.ErrID = ErrorID.E2;
                            }
                            else if (400 <= eCode && eCode <= 417)
                            {
                                // Authentication Err
                                if (eCode == 413)
                                {
                                    // 413 (request body too large) is recorded as E5 and 414 (URI
                                    // too long) as E6, which GetErrorMessage reports as a
                                    // path-length message.
                                    objSPError.ErrID = ErrorID.E5;
                                }
                                else if (eCode == 414)
                                {
                                    objSPError.ErrID = ErrorID.E6;
                                }
                                else
                                {
                                    objSPError.ErrID = ErrorID.E3;
                                    // An authentication failure flags the next call to prompt only
                                    // when this call's credential came from a default-credential
                                    // probe; a credential that came from the dialog is kept and
                                    // used again next time without a prompt.
                                    if (isTry)
                                    {
                                        isNeedCheck = true;
                                    }
                                }
                            }
                            else if (500 <= eCode && eCode <= 505)
                            {
                                // Server Err
                                objSPError.ErrID = ErrorID.E4;
                            }
                            else
                            {
                                // Upload Err
                                objSPError.ErrID = ErrorID.E2;
                            }
                        }
                        else
                        {
                            // Upload Err
                            objSPError.ErrID = ErrorID.E2;
                        }
                        break;
                    case WebExceptionStatus.ConnectFailure:
                        objSPError.ErrID = ErrorID.EU1;
                        break;
                    case WebExceptionStatus.Timeout:
                        objSPError.ErrID = ErrorID.EU1;
                        break;
                    case WebExceptionStatus.NameResolutionFailure:
                        objSPError.ErrID = ErrorID.EU1;
                        break;
                    default:
                        objSPError.ErrID = ErrorID.E2;
                        break;
                }
            }
            catch
            {
                // Upload Err
                objSPError.ErrID = ErrorID.E2;
            }
            // Reached from every catch path; the upload failed and objSPError holds the reason.
            return -1;
        }

        /// <summary>
        /// Deletes each file whose name starts with "temp_" in the common documents folder,
        /// including the comparison copies UploadFile leaves there. The prefix match is
        /// case-sensitive and subfolders are not searched.
        /// </summary>
        public void DeleteTempFiles()
        {
            DirectoryInfo dir = new DirectoryInfo(destinationDirectory);
            FileInfo[] files = dir.GetFiles();
            foreach (FileInfo file in files)
            {
                if (file.Name.StartsWith("temp_"))
                {
                    file.Delete();
                }
            }
        }

        /// <summary>
        /// Upload variant that avoids duplicates: if the server already has a file with the same
        /// name, it downloads that file and compares hashes, and an identical copy counts as
        /// success without sending anything. Otherwise it tries name_1, name_2 and so on, stopping
        /// at the first name the server lacks or at the first existing copy whose content matches.
        /// Returns 0 or -1 like _Upload; exceptions from the HTTP calls are not caught here.
        /// </summary>
        private int UploadFile(string strServerAddr, string strFilePath)
        {
            HttpWebRequest request = null;
            byte[] resBytes = File.ReadAllBytes(strFilePath);
            string fileName = Path.GetFileName(strFilePath);
            string url = string.Empty;
            if (!string.IsNullOrEmpty(fileName))
            {
                url = strServerAddr + "/" + fileName;
            }
            else
            {
                url = strServerAddr;
            }
            if (resBytes == null)
            {
                objSPError.ErrID = ErrorID.E2;
                return -1;
            }
            if (!string.IsNullOrEmpty(fileName))
            {
                // is FileExist ?
                if (FileIsExsit(url))
                {
                    // The server copy is saved as temp_<name> in the common documents folder.
                    string serverPath = destinationDirectory + "temp_" + fileName;
                    // DownloadFile reports failure only through its return value, so on -1 here
                    // objSPError keeps whatever it held before.
                    if (!DownloadFile(url, serverPath, objNetworkCredential))
                    {
                        return -1;
                    }
                    // is FileBye *
                    if (CompareFile(strFilePath, serverPath))
                    {
                        objSPError.ErrID = ErrorID.S2;
                        return 0;
                    }

                    // Example for report.xlsx: report_1.xlsx is checked first. If it is missing it
                    // becomes the upload name, if it exists with the same content the call
                    // succeeds without uploading, and if it differs report_2.xlsx is tried next.
                    // The counter runs from 1 through 9998; if every name exists and differs, url
                    // keeps the original name.
                    for (int i = 1; i < 9999; i++)
                    {
                        string nameRepalce = Path.GetFileNameWithoutExtension(fileName);
                        string extensionRepalce = Path.GetExtension(fileName);
                        nameRepalce = nameRepalce + "_" + i.ToString();
                        string resultFileName = nameRepalce + extensionRepalce;
                        string resultDefaultPath = Path.Combine(destinationDirectory, "temp_" + resultFileName);
                        // if the numbered name does not exist on the server yet, upload under it.
                        if (!FileIsExsit(strServerAddr + "/" + resultFileName))
                        {
                            // The local file is copied to the temp path and read back, so the
                            // bytes sent are the same content under the new name.
                            File.Copy(strFilePath, resultDefaultPath, true);
                            resBytes = File.ReadAllBytes(resultDefaultPath);
                            url = strServerAddr + "/" + resultFileName;
                            break;
                        }
                        if (!DownloadFile(strServerAddr + "/" + resultFileName, resultDefaultPath, objNetworkCredential))
                        {
                            return -1;
                        }
                        // is FileBye *
                        if (CompareFile(strFilePath, resultDefaultPath))
                        {
                            objSPError.ErrID = ErrorID.S2;
                            return 0;
                        }
                    }
                }

                // FileUpload
                request = (HttpWebRequest)WebRequest.Create(url);
                request.Credentials = objNetworkCredential;
                // PUT goes to the final url, either the original name or the first free numbered
                // name.
                request.Method = "PUT";
                request.ContentType = "";
                request.ContentLength = resBytes.Length;

                using (Stream reqStream = request.GetRequestStream())
                {
                    reqStream.Write(resBytes, 0, resBytes.Length);
                }
            }
            string statusDescription = string.Empty;
            // Same status-text rule as _Upload: "CREATED" or "OK", in any case, means success.
            using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
            {
                statusDescription = response.StatusDescription;
            }
            if (string.Equals(statusDescription, "CREATED", StringComparison.OrdinalIgnoreCase)
                || string.Equals(statusDescription, "OK", StringComparison.OrdinalIgnoreCase))
            {
                objSPError.ErrID = ErrorID.S2;
                return 0;
            }
            else
            {
                // Upload Error
                objSPError.ErrID = ErrorID.E2;
                return -1;
            }
        }

        /// <summary>
        /// Saves the server file to destinationPath through WebClient with the given credential;
        /// any exception, including an HTTP error status, gives false. The credential parameter
        /// hides the field of the same name, so only the value passed in is used.
        /// </summary>
        private bool DownloadFile(string serverfilePath, string destinationPath, NetworkCredential objNetworkCredential)
        {
            try
            {
                WebClient _wc = new WebClient();
                _wc.Credentials = objNetworkCredential;
                _wc.DownloadFile(serverfilePath, destinationPath);
                return true;
            }
            catch
            {
                return false;
            }

        }

        /// <summary>
        /// Hashes both files with the framework's default HashAlgorithm and compares the hex
        /// strings that BitConverter makes from the two digests; equal hashes count as equal
        /// content. Any failure, such as a missing or locked file, returns false, which UploadFile
        /// treats as different content.
        /// </summary>
        private bool CompareFile(string uploadFileName, string destinationPath)
        {
            try
            {
                HashAlgorithm hashAlgorithm = HashAlgorithm.Create();
                // local compute hash
                FileStream hashUploadStream = new FileStream(uploadFileName, FileMode.Open);
                // ComputeHash finishes each digest, so the same algorithm object can then hash the
                // second file.
                Byte[] hashCodeUploadBytes = hashAlgorithm.ComputeHash(hashUploadStream);
                hashUploadStream.Close();
                // downloaded file compute hash
                FileStream hashDownloadStream = new FileStream(destinationPath, FileMode.Open);
                Byte[] hashCodeDownloadBytes = hashAlgorithm.ComputeHash(hashDownloadStream);
                hashDownloadStream.Close();
                if (BitConverter.ToString(hashCodeUploadBytes) == BitConverter.ToString(hashCodeDownloadBytes))
                {
                    return true;
                }
                return false;

            }
            catch
            {
                return false;
            }

        }

        /// <summary>
        /// Checks existence with a GET using the stored credential. Returns true only when the
        /// status text is exactly "OK", compared case-sensitively. A 404 or another error status
        /// throws inside GetResponse and returns false, as does any other status text.
        /// </summary>
        private bool FileIsExsit(string _ServerAddr)
        {
            try
            {
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(_ServerAddr);
                request.Credentials = objNetworkCredential;
                HttpWebResponse response = (HttpWebResponse)request.GetResponse();
                string statusDescription = response.StatusDescription;
                response.Close();
                if (statusDescription == "OK")
                {
                    return true;
                }

            }
            catch
            {
                return false;
            }
            return false;
        }

        /// <summary>
        /// With no stored credential it first runs TryConnectServer: an S1 result passes the test
        /// without another request, any other recorded outcome fails it, and only a non-404 4xx
        /// leads to the login dialog. With a credential, stored earlier or just entered, it brings
        /// the window forward and probes the address itself, following one 302. It returns true
        /// only when the final status is in the success list, and a 4xx clears the credential.
        /// </summary>
        private bool _ConnectTest(string strServerAddr, IntPtr hWnd)
        {
            try
            {
                if (objNetworkCredential == null)
                {
                    // Not YetLogged
                    if (!TryConnectServer(strServerAddr))
                    {
                        //　Login Form Display
                        bool isCancel = false;
                        if (!AuthenticationDlg.GetCredentialsByWininet(ref objNetworkCredential, strServerAddr, hWnd, ref isCancel))
                        {
                            if (isCancel)
                            {
                                // canceled dlg
                                objSPError.ErrID = ErrorID.E7;
                            }
                            else
                            {
                                objSPError.ErrID = ErrorID.E3;
                                // Clearing the credential makes the next call start again with the
                                // default-credential probe.
                                objNetworkCredential = null;
                            }
                            return false;
                        }
                    }
                    else
                    {
                        // TryConnectServer returned true, meaning no prompt; S1 means the default
                        // credentials worked and are now stored.
                        if (objSPError.ErrID == ErrorID.S1)
                        {
                            return true;
                        }
                        return false;
                    }
                }
                // Brings the caller's window to the front before the request; the return value is
                // not checked.
                SetForegroundWindow(hWnd);
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(strServerAddr);
                request.Credentials = objNetworkCredential;
                request.AllowAutoRedirect = false;
                HttpWebResponse response = (HttpWebResponse)request.GetResponse();
                string redirectUrl = string.Empty;
                var statusCode = response.StatusCode;
                // Only a 302 is followed, once, and the stored credential is set on the follow-up
                // request as well.
                if (statusCode == HttpStatusCode.Found)
                {
                    redirectUrl = response.Headers.Get("Location");
                    response.Close();
                    request = (HttpWebRequest)WebRequest.Create(redirectUrl);
                    request.Credentials = objNetworkCredential;
                    response = (HttpWebResponse)request.GetResponse();
                    statusCode = response.StatusCode;
                }
                response.Close();
                List<HttpStatusCode> codeList = new List<HttpStatusCode>()
                {
                    HttpStatusCode.Continue , HttpStatusCode.SwitchingProtocols,
                    HttpStatusCode.OK, HttpStatusCode.Created, HttpStatusCode.Accepted,
                    HttpStatusCode.NonAuthoritativeInformation, HttpStatusCode.NoContent,
                    HttpStatusCode.ResetContent, HttpStatusCode.PartialContent
                };

                if (codeList.Any(n => n == statusCode))
                {
                    objSPError.ErrID = ErrorID.S1;
                    return true;
                }
                objSPError.ErrID = ErrorID.E1;
                return false;

            }
            catch (WebException webExHttp)
            {
                switch (webExHttp.Status)
                {
                    case WebExceptionStatus.ProtocolError:
                        if (webExHttp.Response != null)
                        {
                            int eCode = Convert.ToInt32(webExHttp.Message.Substring(
                                webExHttp.Message.IndexOf("(") + 1,
                                webExHttp.Message.IndexOf(")") - webExHttp.Message.IndexOf("(") - 1));
                            if ((300 <= eCode && eCode <= 305) || eCode == 307)
                            {
                                objSPError.ErrID = ErrorID.E1;
                            }
                            else if (400 <= eCode && eCode <= 417)
                            {
                                // Authentication Err
                                objSPError.ErrID = ErrorID.E3;
                                // Dropping the credential means the next ConnectTest or Upload
                                // probes again and may prompt.
                                objNetworkCredential = null;
                            }
                            else if (500 <= eCode && eCode <= 505)
                            {
                                // Server Err
                                objSPError.ErrID = ErrorID.E4;
                            }
                            else
                            {
                                objSPError.ErrID = ErrorID.E1;
                            }
                        }
                        else
                        {
                            objSPError.ErrID = ErrorID.E1;
                        }
                        break;
                    case WebExceptionStatus.ConnectFailure:
                        objSPError.ErrID = ErrorID.EU1;
                        break;
                    case WebExceptionStatus.Timeout:
                        objSPError.ErrID = ErrorID.EU1;
                        break;
                    case WebExceptionStatus.NameResolutionFailure:
                        objSPError.ErrID = ErrorID.EU1;
                        break;
                    default:
                        objSPError.ErrID = ErrorID.E1;
                        break;
                }
            }
            catch
            {
                objSPError.ErrID = ErrorID.E1;
            }
            // Every catch path ends here with false.
            return false;
        }

        private string clearServerPath(string path)
        {
            string retPath = path;
            try
            {
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(path);
                string[] paths = request.Address.Segments;
                if (paths[paths.Length - 1].Contains(".aspx"))
                {
                    retPath = request.Address.Scheme + "://" + request.Host;
                    for (int i = 0; i < paths.Length - 2; i++)
                    {
                        retPath = retPath + paths[i];
                    }
                }
            }
            catch
            {
            }
            return retPath;
        }

        public int ConnectTest(string site, IntPtr hWnd)
        {
            site = HttpUtility.UrlDecode(site, Encoding.UTF8);
            string overUrlPath = "/_layouts/15/start.aspx#";
            if (site.Contains(overUrlPath))
            {
                site = site.Replace(overUrlPath, "");
            }
            bool ret = _ConnectTest(site, hWnd);
            if (!ret)
            {
                return -2;
            }
            return 1;
        }

        /// <summary>
        /// Normalizes the folder URL like ConnectTest, except that the marker is removed before
        /// decoding rather than after, and it also trims a trailing .aspx page through
        /// clearServerPath. A missing or empty file path fails with E2 and -1 before any network
        /// call; otherwise the result is _Upload's 0, -1 or -2.
        /// </summary>
        public int Upload(string strServerAddr, string strFilePath, IntPtr hWnd)
        {
            string overUrlPath = "/_layouts/15/start.aspx#";
            if (strServerAddr.Contains(overUrlPath))
            {   // SharePoint2013で、ドキュメントURLの仕様が変わって、
                // URL もフォルダまでしかコピーなくて、ファイル付きにしてないと、見つかりませんエラーが発生する
                strServerAddr = strServerAddr.Replace(overUrlPath, "");
            }
            strServerAddr = HttpUtility.UrlDecode(strServerAddr, Encoding.UTF8);
            // clearServerPath returns the URL unchanged unless it ends in an .aspx page, so a
            // plain folder URL passes straight through.
            string paramaAddress = clearServerPath(strServerAddr);
            if (string.IsNullOrEmpty(strFilePath) || !File.Exists(strFilePath))
            {
                objSPError.ErrID = ErrorID.E2;
                return -1;
            }
            return _Upload(paramaAddress, strFilePath, hWnd);
        }

        /// <summary>
        /// Reflects only the most recent operation; each call overwrites it.
        /// </summary>
        public ErrorID GetErrorID()
        {
            return objSPError.ErrID;
        }

        /// <summary>
        /// Text comes from BSHSPError for whichever ID was recorded last.
        /// </summary>
        public string GetErrorMessage()
        {
            return objSPError.GetErrorMessage();
        }
    }

    /// <summary>
    /// Process-wide counter kept in a public static field, starting at 0 and readable and writable
    /// from any code.
    /// </summary>
    public static class DlgCounter
    {
        public static int displayedWindowCount = 0;
    }

    /// <summary>
    /// Holds one ErrorID, starting as Default, and turns it into a fixed message.
    /// </summary>
    public class BSHSPError
    {
        private ErrorID enumErrorID;

        public BSHSPError()
        {
            enumErrorID = ErrorID.Default;
        }

        public ErrorID ErrID
        {
            get { return enumErrorID; }
            set { enumErrorID = value; }
        }

        /// <summary>
        /// IDs without their own case, namely Default, EU1, E7 and E99, all get the generic
        /// unknown-error text.
        /// </summary>
        public string GetErrorMessage()
        {
            string strErrorMessage = string.Empty;
            switch (enumErrorID)
            {
                case ErrorID.S1:
                    strErrorMessage = "接続成功";
                    break;
                case ErrorID.S2:
                    strErrorMessage = "Upload成功";
                    break;
                case ErrorID.E1:
                    strErrorMessage = "接続失敗";
                    break;
                case ErrorID.E2:
                    strErrorMessage = "Upload失敗";
                    break;
                case ErrorID.E3:
                    strErrorMessage = "認証失敗";
                    break;
                case ErrorID.E4:
                    strErrorMessage = "Server Error";
                    break;
                case ErrorID.E5:
                    strErrorMessage = "File Size Over";
                    break;
                case ErrorID.E6:
                    strErrorMessage = "Pathが長すぎる";
                    break;
                default:
                    strErrorMessage = "未知エラーを発生した";
                    break;
            }
            return strErrorMessage;
        }
    }

    /// <summary>
    /// Values are assigned explicitly from 0 to 11. S codes are successes and E codes failures; EU1
    /// is recorded for network-level failures such as timeouts, refused connections and name lookup
    /// errors.
    /// </summary>
    public enum ErrorID
    {
        Default = 0,
        S1 = 1,// 接続成功
        S2 = 2,// Uploda 成功 
        E1 = 3,// 接続失敗
        EU1 = 4,// インターネット環境の無い時 システムエラー扱いにしてオクため、Added
        E2 = 5,// Upload失敗
        E3 = 6,// 認証失敗（ID、パスワードがおかしい）　
        E4 = 7,// Server Error
        E5 = 8,// File Size Error 413
        E6 = 9, // Path Length 414
        E7 = 10, // normal cancel and cross(x) link
        E99 = 11,// 未知エラーを発生した（※ここのErrorは実際にないはずだが、想到できなかった場合に備えて）
    }
}
