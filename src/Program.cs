/*
 * Starts the tray bridge after update-helper and deferred-launch arguments are handled, and
 * refuses to run from a temporary folder that lacks adb.exe. A named global mutex keeps one
 * instance. A second process never starts the app context: it reads bridge_state.json beside the
 * executable and either shows a waiting notice or opens the web app itself. The web app address
 * starts from a built-in default and is overridden in turn by SERVER_URL.txt, then appUrl or
 * webUrl in .bridge_config.json, then an http first argument, so later sources win.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;

namespace TorleRel
{
    static class Program
    {
        [STAThread]
        static void Main(string[] args)
        {
            // Any exception escaping startup is written to bridge_crash.log, replacing earlier
            // content. The write in the catch is itself unguarded, so if it fails the exception
            // leaves Main.
            try
            {
                // ตั้งค่า TLS และการเชื่อมต่อเครือข่าย
                try 
                {
                    // If this assignment throws, the empty catch also skips the connection limit
                    // and Expect100Continue lines, and startup continues with the previous values.
                    System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls13 | System.Net.SecurityProtocolType.Tls12 | System.Net.SecurityProtocolType.Tls11 | System.Net.SecurityProtocolType.Tls;
                    System.Net.ServicePointManager.DefaultConnectionLimit = 64;
                    System.Net.ServicePointManager.Expect100Continue = false;
                }
                catch { }

                // Helper and deferred runs return before logging, the crash handler and the mutex,
                // so they never purge logs or take the single-instance lock. Trial configuration
                // has to run before the deferral check.
                if (BridgeUpdateTransaction.TryRunHelper(args)) return;
                BridgeUpdateTransaction.ConfigureTrial(args);
                if (BridgeUpdateTransaction.ShouldDeferLaunch(args)) return;

                BridgeLogger.PurgeOldLogs(90);

                BridgeLogger.Log("Main starting...");

                // This handler writes to the same crash file as the outer catch, so whichever
                // writes last overwrites the other's text.
                AppDomain.CurrentDomain.UnhandledException += (s, e) => {
                    try {
                        File.WriteAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "bridge_crash.log"), e.ExceptionObject.ToString());
                    } catch { }
                };

                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);

                string currentFolder = AppDomain.CurrentDomain.BaseDirectory;
                bool hasAdb = File.Exists(Path.Combine(currentFolder, "adb.exe"));
                bool isInTemp = currentFolder.IndexOf("AppData\\Local\\Temp", StringComparison.OrdinalIgnoreCase) >= 0;

                if (!hasAdb)
                {
                    if (isInTemp)
                    {
                        MessageBox.Show("ตรวจพบว่าคุณกำลังเปิดโปรแกรมจากภายในไฟล์ ZIP โดยตรง\n\nกรุณาคลิกขวาที่ไฟล์ 'TorleRel.zip' แล้วเลือก 'Extract All...' (แตกไฟล์ทั้งหมด)\nจากนั้นจึงเปิดโปรแกรมจากโฟลเดอร์ที่แตกไฟล์ออกมาครับ", "MidaNex Desktop Bridge — กรุณาแตกไฟล์ก่อนใช้งาน", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        return;
                    }
                }

                bool createdNew;
                // The initiallyOwned flag set to true together with createdNew tells whether this
                // process made the mutex. The Global prefix makes it visible across sessions. The
                // using block keeps it alive until Application.Run returns.
                using (Mutex mutex = new Mutex(true, @"Global\TorleRel_SingleInstance_Mutex_SYNOLOR", out createdNew))
                {
                    if (!createdNew)
                    {
                        string statePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "bridge_state.json");
                        string stateStatus = "";
                        string stateMsg = "";
                        try {
                            if (File.Exists(statePath)) {
                                string json = File.ReadAllText(statePath);
                                // The state file is read with regular expressions, not a JSON
                                // parser, so a value stops at its first quote character. A missing
                                // or unreadable file leaves both strings empty, and that selects
                                // the ready branch below.
                                Match statusMatch = Regex.Match(json, @"""status""\s*:\s*""([^""]+)""");
                                Match msgMatch = Regex.Match(json, @"""msg""\s*:\s*""([^""]+)""");
                                if (statusMatch.Success) stateStatus = statusMatch.Groups[1].Value;
                                if (msgMatch.Success) stateMsg = msgMatch.Groups[1].Value;
                            }
                        } catch {}
                        
                        // Only these two status values hold back the launch. Any other or empty
                        // status makes this second process open the web app itself.
                        if (stateStatus == "updating" || stateStatus == "restarting")
                        {
                            string showMsg = !string.IsNullOrEmpty(stateMsg) ? stateMsg : "ระบบกำลังอัปเดตและเตรียมความพร้อม กรุณารอสักครู่...";
                            NoticeForm.ShowNotice("กำลังเตรียมความพร้อมของระบบ...", showMsg, 4000);
                        }
                        else
                        {
                            NoticeForm.ShowNotice("พร้อมใช้งาน", "ระบบกำลังทำงานอยู่ใน System Tray เรียบร้อยแล้ว\nกำลังเปิดหน้าเว็บแอพให้อัตโนมัติ...", 3000);
                            LaunchSmartAppStandalone(args);
                        }
                        return;
                    }

                    // ล้าง State ล็อกค้างตอนสแตรตอัปเสมอ ยกเว้น Trial Helper
                    try {
                        string statePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "bridge_state.json");
                        // A trial run leaves the file in place. Otherwise status left from an
                        // earlier run is removed, so a later second instance does not show a stale
                        // update notice.
                        if (!BridgeUpdateTransaction.IsTrial && File.Exists(statePath)) File.Delete(statePath);
                    } catch {}

                    // สั่ง Background Cleanup แก้อาการ port sharing เข้าใจผิดมาสู่เรา
                    BridgeProcessCleanup.Start(AppDomain.CurrentDomain.BaseDirectory, AdbProvider.ResolveAdb());

                    BridgeLogger.Log("Launching BridgeAppContext...");
                    // This blocks until the context ends its message loop, and the mutex stays
                    // held for that whole time.
                    Application.Run(new BridgeAppContext(args));
                }
            }
            catch (Exception ex)
            {
                File.WriteAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "bridge_crash.log"), ex.ToString());
            }
        }

        // --- ที่อยู่ของเว็บแอพ (ใช้ทั้งตอนเปิดเว็บแอพและตอนตรวจอัปเดต) ---
        internal static string ResolveServerUrl(string[] args)
        {
            string targetUrl = "https://webapp.example";
            
            // อ่าน URL จาก SERVER_URL.txt สำหรับติดตั้ง Custom Server
            string serverUrlPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "SERVER_URL.txt");
            if (File.Exists(serverUrlPath))
            {
                string customUrl = File.ReadAllText(serverUrlPath).Trim();
                if (!string.IsNullOrEmpty(customUrl) && customUrl.StartsWith("http", StringComparison.OrdinalIgnoreCase) && !customUrl.Contains("localhost") && !customUrl.Contains("127.0.0.1"))
                {
                    targetUrl = customUrl;
                }
            }

            // อ่าน URL จาก .bridge_config.json
            string configJsonPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, ".bridge_config.json");
            if (File.Exists(configJsonPath))
            {
                // File read errors here are not caught in this method. LaunchSmartAppStandalone
                // swallows them, so no window opens at all.
                string json = File.ReadAllText(configJsonPath);
                // พยายามแกะ appUrl หรือ webUrl ด้วย regex ง่ายๆ
                Match match = Regex.Match(json, @"""(?:appUrl|webUrl)""\s*:\s*""([^""]+)""");
                if (match.Success)
                {
                    string parsedUrl = match.Groups[1].Value.Trim();
                    if (!string.IsNullOrEmpty(parsedUrl) && parsedUrl.StartsWith("http", StringComparison.OrdinalIgnoreCase) && !parsedUrl.Contains("localhost") && !parsedUrl.Contains("127.0.0.1"))
                    {
                        targetUrl = parsedUrl;
                    }
                }
            }
            
            // ถ้ามี argument url ส่งมาจาก batch
            if (args != null && args.Length > 0 && !string.IsNullOrEmpty(args[0]) && args[0].StartsWith("http", StringComparison.OrdinalIgnoreCase))
            {
                // The command-line URL skips the localhost filter and overrides both files.
                targetUrl = args[0].Trim();
            }

            return targetUrl;
        }

        // --- เมธอดสำหรับสั่งเปิดหน้าเว็บแอพ ---
        public static void LaunchSmartAppStandalone(string[] args)
        {
            // The outer catch swallows every failure, so a failed launch gives no message.
            try
            {
                string targetUrl = ResolveServerUrl(args);
                string clientHwid = HardwareIdProvider.GetHardwareId();

                // กำจัด slash ท้ายบ้าน
                targetUrl = targetUrl.TrimEnd('/');

                // บังคับ path เป็น /app
                if (!targetUrl.EndsWith("/app", StringComparison.OrdinalIgnoreCase))
                {
                    targetUrl = targetUrl + "/app";
                }

                // เติม HWID
                if (!string.IsNullOrEmpty(clientHwid))
                {
                    string sep = targetUrl.Contains("?") ? "&" : "?";
                    targetUrl = targetUrl + sep + "hwid=" + Uri.EscapeDataString(clientHwid);
                }

                targetUrl = BridgeUpdateNotice.AddToUrl(targetUrl, clientHwid);
                
                string chrome = BridgeAppContext.FindGoogleChromeStatic();
                if (!string.IsNullOrEmpty(chrome) && File.Exists(chrome))
                {
                    try
                    {
                        // If this throws, Chrome is started directly with the quoted URL. If that
                        // also throws, control falls through to the checks below.
                        AppWindowController.Launch(chrome, targetUrl, true, false);
                        return;
                    }
                    catch
                    {
                        // ถ้าเปิดแบบ Native ไม่ได้ ให้ fallback เปิดด้วย Chrome โดยตรงแทน
                        try
                        {
                            Process.Start(chrome, "\"" + targetUrl + "\"");
                            return;
                        }
                        catch { }
                    }
                }
                
                // This is reached when Chrome is not found or both Chrome launches failed. Without
                // a Chrome path the fallback form opens the URL; otherwise the shell hands it to
                // the default handler.
                if (string.IsNullOrEmpty(chrome) || !File.Exists(chrome))
                {
                    BrowserFallbackForm.Open(targetUrl);
                }
                else
                {
                    // Fallback เปิดด้วย Shell เฉยๆ (Last resort)
                    Process.Start(new ProcessStartInfo(targetUrl) { UseShellExecute = true });
                }
            }
            catch { }
        }
    }
}
