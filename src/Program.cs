/*
 * A Windows Forms tool that signs in with an email one-time code, checks a per-machine license
 * with an HTTP JSON service, fetches batches of 10,000 EAN-13 codes from that service, and then
 * lets the user tick, preview, copy and export them. Main either runs a command-line self-test or
 * connection test, or restores the saved session and device id and builds the form. All state is
 * held in static fields shared by the event handlers, and every button action runs inside the
 * Button wrapper, which turns exceptions into warning boxes. Call is the single route to the
 * service. RefreshLicense gates Generate, and LoadBatch validates each server reply before the
 * virtual-mode grid shows it. CheckDigit, Encode and Draw run locally to validate codes and to
 * render the previews, PNGs and ZIP images.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;
using Microsoft.Win32;
using System.ComponentModel;
using System.Windows.Forms;

namespace EanGeneratorApp {
    static class Program {
        /// <summary>
        /// Base address for every service route. The EAN_API environment variable overrides the
        /// built-in default, and routes such as "/v1/auth/verify" are appended to it directly, so
        /// the value should have no trailing slash.
        /// </summary>
        static readonly string Api = Environment.GetEnvironmentVariable("EAN_API") ?? "https://ean-license.example";
        /// <summary>
        /// Exact batch size the program expects. LoadBatch rejects any server reply that does not
        /// hold exactly this many distinct codes, and the self-test builds batches of this size.
        /// </summary>
        const int BatchSize = 10000;
        /// <summary>
        /// Encrypted session file under the user's local application data folder. SaveState and
        /// LoadState read and write it.
        /// </summary>
        static readonly string StatePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "EAN13Generator", "session.dat");
        static readonly JavaScriptSerializer Json = new JavaScriptSerializer();
        /// <summary>
        /// Seven-module digit patterns that Encode indexes by digit value. A and B serve the left
        /// half, with Parity choosing between them, and C serves the right half.
        /// </summary>
        static readonly string[] A = {"0001101","0011001","0010011","0111101","0100011","0110001","0101111","0111011","0110111","0001011"};
        static readonly string[] B = {"0100111","0110011","0011011","0100001","0011101","0111001","0000101","0010001","0001001","0010111"};
        static readonly string[] C = {"1110010","1100110","1101100","1000010","1011100","1001110","1010000","1000100","1001000","1110100"};
        /// <summary>
        /// Indexed by the first EAN digit. Character k of the chosen row decides whether left-half
        /// digit k+1 is drawn from table A or table B, so the first digit is carried by this
        /// pattern rather than by bars of its own.
        /// </summary>
        static readonly string[] Parity = {"AAAAAA","AABABB","AABBAB","AABBBA","ABAABB","ABBAAB","ABBBAA","ABABAB","ABABBA","ABBABA"};
        /// <summary>
        /// session is the bearer token from the email login, and it is empty when signed out, which
        /// RequireLogin checks. device is the hashed machine id that DeviceId produces and that is
        /// sent with every license and batch request.
        /// </summary>
        static string session = "", savedEmail = "", device = "";
        static bool authorized;
        static TextBox email, otp, key, prefix, start;
        static Label licenseState, batchSummary, selectedCode, selectionSummary, emptyHint, totalSummary;
        static Button generateButton, exportCsvButton, exportTextButton, copyButton, zipButton, checkButton;
        static PictureBox picture;
        static ComboBox region;
        static DataGridView codeGrid;
        /// <summary>
        /// Tick state is stored compactly rather than per row. When allChecked is true, the set
        /// lists the unticked rows. When it is false, the set lists the ticked rows. Ticking all or
        /// none only clears the set.
        /// </summary>
        static readonly HashSet<int> selectionExceptions = new HashSet<int>();
        static bool allChecked = true;
        static readonly List<string> codes = new List<string>();
        /// <summary>
        /// listSummary keeps the batch label text, so that the ZIP export can overwrite
        /// batchSummary with progress and then restore it.
        /// </summary>
        static string currentBatchId = "", listSummary = "尚未生成";
        /// <summary>
        /// The requestId and input fingerprint of a generate call that has not yet succeeded.
        /// Generate reuses the id when the inputs are unchanged, and clears both after a successful
        /// load.
        /// </summary>
        static string pendingRequestId = "", pendingRequestFingerprint = "";
        /// <summary>
        /// Set while a background ZIP export runs. The Button wrapper reads it so the ZIP button is
        /// not re-enabled at the end of its own click handler.
        /// </summary>
        static bool zipExportActive;

        [STAThread] static void Main(string[] args) {
            // TLS 1.2 is forced before any request, including the connection test, so HTTPS calls
            // to the service do not depend on the framework's default protocol set.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            if (args.Length > 0 && args[0] == "--self-test") {
                // Worked check: the digits of 629104150021, weighted 1,3,1,3…, sum to 57, and (10
                // - 7) % 10 = 3. So 6291041500213 must be valid and 6291041500214 must not be.
                // Each failing stage exits with its own nonzero code, from 1 to 9.
                if (CheckDigit("629104150021") != '3' || !Valid("6291041500213") || Valid("6291041500214")) Environment.Exit(1);
                if (Encode("6291041500213") != "10100100110010111011001101001110100011001100101010100111011100101110010110110011001101000010101") Environment.Exit(2);
                // Both CreateBatch modes must return exactly BatchSize codes with no duplicates.
                // For example, the sequential mode with prefix 690123 and start 0 yields bodies
                // 690123000000 through 690123009999.
                var sequential = CreateBatch("690123", false, "0", BatchSize);
                if (sequential.Count != BatchSize || new HashSet<string>(sequential).Count != BatchSize) Environment.Exit(5);
                var random = CreateBatch("690123", true, "0", BatchSize);
                if (random.Count != BatchSize || new HashSet<string>(random).Count != BatchSize) Environment.Exit(6);
                // Checks that the JSON serializer yields the shapes LoadBatch relies on: an
                // enumerable "codes" value and a numeric "elapsedMs".
                var response = Json.Deserialize<Dictionary<string, object>>("{\"codes\":[\"6291041500213\"],\"elapsedMs\":42}");
                int containedCode = 0; foreach (object value in (System.Collections.IEnumerable)response["codes"]) if (Convert.ToString(value) == "6291041500213") containedCode++;
                if (containedCode != 1 || Convert.ToInt32(response["elapsedMs"]) != 42) Environment.Exit(7);
                using (var zip = new MemoryStream()) {
                    // A null progress callback is allowed. The archive is written with leaveOpen
                    // so the MemoryStream can be rewound and read back as a one-entry ZIP.
                    WriteImagesZip(zip, new List<string>{"6291041500213"}, null);
                    zip.Position = 0;
                    using (var archive = new ZipArchive(zip, ZipArchiveMode.Read, true)) if (archive.Entries.Count != 1 || archive.Entries[0].Length == 0) Environment.Exit(8);
                }
                // Exercises the same ranges that RandomizeSegments uses: a 4-digit manufacturer
                // part from 0..9999 and a 5-digit item part from 0..90000. Every 12-digit body
                // must take a valid check digit.
                for (int i = 0; i < 100; i++) {
                    int middle = SecureRandomBelow(10000), segment = SecureRandomBelow(90001);
                    string value = "690" + middle.ToString("D4") + segment.ToString("D5");
                    if (value.Length != 12 || !Valid(value + CheckDigit(value))) Environment.Exit(9);
                }
                Console.WriteLine("EAN check digit tests passed");
                return;
            }
            if (args.Length > 0 && args[0] == "--connection-test") {
                try {
                    // Exit codes: 0 when /health answers 200; 3 when the server answered but with
                    // another status or an error response; 4 when no response arrived at all (DNS,
                    // TLS, timeout).
                    var request = (HttpWebRequest)WebRequest.Create(Api + "/health"); request.Timeout = 12000;
                    using (var response = (HttpWebResponse)request.GetResponse()) if (response.StatusCode != HttpStatusCode.OK) Environment.Exit(3);
                } catch (WebException ex) when (ex.Response != null) { Environment.Exit(3); } catch { Environment.Exit(4); }
                return;
            }
            Application.EnableVisualStyles(); Application.SetCompatibleTextRenderingDefault(false);
            // LoadState runs before the form is built, so the email box can be pre-filled and the
            // Shown handler can tell whether a saved session exists.
            LoadState();
            Application.Run(BuildForm());
        }
        static Form BuildForm() {
            var form = new Form { Text = "EAN-13 批量生成器 v1.2.3", Width = 1200, Height = 780, MinimumSize = new Size(1000, 700), StartPosition = FormStartPosition.CenterScreen, Font = new Font("Microsoft YaHei", 10), BackColor = Color.FromArgb(245, 248, 250), AutoScaleMode = AutoScaleMode.Font };
            var root = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(18), ColumnCount = 1, RowCount = 4 };
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 58)); root.RowStyles.Add(new RowStyle(SizeType.Absolute, 185)); root.RowStyles.Add(new RowStyle(SizeType.Percent, 100)); root.RowStyles.Add(new RowStyle(SizeType.Absolute, 70));
            form.Controls.Add(root);
            var header = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2 }; header.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 65)); header.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 35));
            header.Controls.Add(new Label { Text = "EAN-13 批量生成器", Dock = DockStyle.Fill, Font = new Font("Microsoft YaHei", 20, FontStyle.Bold), ForeColor = Color.FromArgb(23,48,64), TextAlign = ContentAlignment.MiddleLeft }, 0, 0);
            header.Controls.Add(new Label { Text = "v1.2.3  ·  每批固定 10,000 个", Dock = DockStyle.Fill, ForeColor = Color.FromArgb(72,105,121), TextAlign = ContentAlignment.MiddleRight }, 1, 0);
            root.Controls.Add(header, 0, 0);
            var auth = Group("邮箱登录与本机授权");
            auth.Margin = new Padding(0, 0, 0, 12);
            root.Controls.Add(auth, 0, 1);
            var authLayout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 3, RowCount = 4 };
            authLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 34)); authLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 23)); authLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 43));
            authLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 23)); authLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 36)); authLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 46)); authLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            auth.Controls.Add(authLayout);
            email = AuthInput(authLayout, "邮箱", 0); email.Text = savedEmail;
            otp = AuthInput(authLayout, "6 位验证码", 1); otp.MaxLength = 6;
            key = AuthInput(authLayout, "激活码", 2); key.UseSystemPasswordChar = true;
            // The request-code call is unauthenticated. The confirmation box appears only if Call
            // returns without throwing. If it throws, the Button wrapper shows the service's or
            // network's error instead.
            var send = Button("发送验证码", () => { Call("/v1/auth/request-code", new { email = email.Text.Trim() }, false); MessageBox.Show("验证码已发送，请查看邮箱。", "EAN 授权"); });
            authLayout.Controls.Add(send, 0, 2);
            // A successful verify stores the returned token in session and persists it together
            // with the email before checking the license. A reply without "token" throws, so
            // nothing is saved.
            var login = Button("邮箱登录", () => { var r = Call("/v1/auth/verify", new { email = email.Text.Trim(), otp = otp.Text.Trim() }, false); session = Convert.ToString(r["token"]); SaveState(); RefreshLicense(); });
            authLayout.Controls.Add(login, 1, 2);
            // Activation needs a prior login, because the bearer token authenticates the request.
            // The re-check afterwards updates the label and the Generate button from the server's
            // view.
            var activate = Button("激活本机", () => { RequireLogin(); Call("/v1/license/activate", new { device = device, key = key.Text.Trim() }, true); RefreshLicense(); });
            authLayout.Controls.Add(activate, 2, 2);
            licenseState = new Label { Text = "尚未验证授权", Dock = DockStyle.Fill, ForeColor = Color.DarkRed, TextAlign = ContentAlignment.MiddleLeft };
            authLayout.Controls.Add(licenseState, 0, 3); authLayout.SetColumnSpan(licenseState, 3);
            var main = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 3 };
            main.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 24)); main.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 44)); main.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 32));
            root.Controls.Add(main, 0, 2);
            var left = Group("生成设置"); left.Margin = new Padding(0, 0, 10, 0); main.Controls.Add(left, 0, 0);
            var scroll = new Panel { Dock = DockStyle.Fill, AutoScroll = true }; left.Controls.Add(scroll);
            var leftLayout = new TableLayoutPanel { Dock = DockStyle.Top, Height = 328, ColumnCount = 1, RowCount = 9 };
            for (int i = 0; i < 3; i++) { leftLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 25)); leftLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 35)); }
            leftLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 42)); leftLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 49)); leftLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 55));
            scroll.Controls.Add(leftLayout);
            leftLayout.Controls.Add(SettingLabel("3 位前缀参考（不代表产地或注册）"), 0, 0);
            // An editable drop-down, so any text can be typed. The 3-digit rule is enforced later,
            // in RandomizeSegments and Generate, not by the control.
            region = new ComboBox { Dock = DockStyle.Top, DropDownStyle = ComboBoxStyle.DropDown };
            region.Items.AddRange(new object[] { "", "690", "691", "692", "693", "694", "695", "696", "697", "698", "699" });
            region.Text = "690"; leftLayout.Controls.Add(region, 0, 1);
            leftLayout.Controls.Add(SettingLabel("厂商代码（4 位）"), 0, 2);
            prefix = new TextBox { Dock = DockStyle.Top, MaxLength = 4 }; leftLayout.Controls.Add(prefix, 0, 3);
            leftLayout.Controls.Add(SettingLabel("商品代码起始值（5 位）"), 0, 4);
            start = new TextBox { Dock = DockStyle.Top, Text = "00000", MaxLength = 5 }; leftLayout.Controls.Add(start, 0, 5);
            var random = Button("随机填写厂商和商品代码", () => RandomizeSegments()); leftLayout.Controls.Add(random, 0, 6);
            // Generate starts disabled. Only RefreshLicense and the Button wrapper's finally
            // block, which follows authorized, turn it on.
            generateButton = Button("生成 10,000 个 EAN", Generate); generateButton.BackColor = Color.FromArgb(0, 126, 121); generateButton.ForeColor = Color.White; generateButton.Enabled = false; leftLayout.Controls.Add(generateButton, 0, 7);
            totalSummary = new Label { Text = "累计生成：登录后加载", Dock = DockStyle.Fill, ForeColor = Color.FromArgb(24, 80, 88), TextAlign = ContentAlignment.MiddleLeft };
            leftLayout.Controls.Add(totalSummary, 0, 8);
            var middle = Group("本批号码"); middle.Margin = new Padding(0, 0, 10, 0); main.Controls.Add(middle, 1, 0);
            var middleLayout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 3 };
            middleLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 40)); middleLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 100)); middleLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 46)); middle.Controls.Add(middleLayout);
            batchSummary = new Label { Text = "尚未生成", Dock = DockStyle.Fill, Font = new Font("Microsoft YaHei", 11, FontStyle.Bold), ForeColor = Color.FromArgb(24, 80, 88), TextAlign = ContentAlignment.MiddleLeft };
            middleLayout.Controls.Add(batchSummary, 0, 0);
            // VirtualMode means the grid stores no cell values. LoadBatch sets RowCount, and the
            // CellValueNeeded and CellValuePushed handlers below read and write codes and the
            // selection model.
            codeGrid = new DataGridView { Dock = DockStyle.Fill, BorderStyle = BorderStyle.None, BackgroundColor = Color.White, AllowUserToAddRows = false, AllowUserToDeleteRows = false, AllowUserToResizeRows = false, ReadOnly = false, RowHeadersVisible = false, MultiSelect = false, SelectionMode = DataGridViewSelectionMode.FullRowSelect, VirtualMode = true, AutoGenerateColumns = false, ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.DisableResizing, ColumnHeadersHeight = 38, EnableHeadersVisualStyles = false, CellBorderStyle = DataGridViewCellBorderStyle.SingleHorizontal, GridColor = Color.FromArgb(226, 234, 238), RowTemplate = { Height = 30 } };
            codeGrid.ColumnHeadersDefaultCellStyle.BackColor = Color.FromArgb(232, 242, 244); codeGrid.ColumnHeadersDefaultCellStyle.ForeColor = Color.FromArgb(23, 48, 64); codeGrid.ColumnHeadersDefaultCellStyle.Font = new Font("Microsoft YaHei", 10, FontStyle.Bold);
            codeGrid.DefaultCellStyle.SelectionBackColor = Color.FromArgb(214, 235, 233); codeGrid.DefaultCellStyle.SelectionForeColor = Color.FromArgb(23, 48, 64);
            codeGrid.Columns.Add(new DataGridViewCheckBoxColumn { HeaderText = "选", Width = 45, SortMode = DataGridViewColumnSortMode.NotSortable });
            codeGrid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "EAN-13 号码", AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill, ReadOnly = true, SortMode = DataGridViewColumnSortMode.NotSortable, DefaultCellStyle = { Font = new Font("Consolas", 12F) } });
            // Column 0 shows the computed tick state and column 1 the code. Rows outside codes,
            // which can appear briefly while RowCount changes, get no value.
            codeGrid.CellValueNeeded += (s, e) => { if (e.RowIndex >= 0 && e.RowIndex < codes.Count) e.Value = e.ColumnIndex == 0 ? (object)IsChecked(e.RowIndex) : codes[e.RowIndex]; };
            // Only the tick column is editable. A pushed value updates the exception set and the
            // tally label.
            codeGrid.CellValuePushed += (s, e) => { if (e.ColumnIndex != 0 || e.RowIndex < 0 || e.RowIndex >= codes.Count) return; SetChecked(e.RowIndex, Convert.ToBoolean(e.Value)); UpdateSelectionSummary(); };
            // Commits a checkbox edit as soon as it is clicked, so CellValuePushed fires at once
            // instead of when the user leaves the cell.
            codeGrid.CurrentCellDirtyStateChanged += (s, e) => { if (codeGrid.IsCurrentCellDirty) codeGrid.CommitEdit(DataGridViewDataErrorContexts.Commit); };
            codeGrid.CellEnter += (s, e) => { if (e.RowIndex >= 0 && e.RowIndex < codes.Count) Preview(codes[e.RowIndex]); };
            var gridFrame = new Panel { Dock = DockStyle.Fill, BackColor = Color.White }; gridFrame.Controls.Add(codeGrid);
            // Added after the grid to the same frame and also docked Fill, so it covers the grid
            // until LoadBatch hides it and ClearList shows it again.
            emptyHint = new Label { Text = "还没有号码\r\n点击左侧“生成 10,000 个 EAN”开始", Dock = DockStyle.Fill, BackColor = Color.White, ForeColor = Color.FromArgb(115,137,145), Font = new Font("Microsoft YaHei", 11), TextAlign = ContentAlignment.MiddleCenter };
            gridFrame.Controls.Add(emptyHint);
            middleLayout.Controls.Add(gridFrame, 0, 1);
            var listTools = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 4 }; listTools.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100)); listTools.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 76)); listTools.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 76)); listTools.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 86));
            selectionSummary = new Label { Text = "已选 0 个", Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft, ForeColor = Color.FromArgb(92,111,121) };
            // Select all and select none only flip allChecked and empty the exception set, which
            // is O(1) whatever the batch size. Invalidate makes the grid ask again for every
            // visible tick value.
            listTools.Controls.Add(selectionSummary, 0, 0); listTools.Controls.Add(Button("全选", () => { allChecked = true; selectionExceptions.Clear(); codeGrid.Invalidate(); UpdateSelectionSummary(); }), 1, 0); listTools.Controls.Add(Button("取消全选", () => { allChecked = false; selectionExceptions.Clear(); codeGrid.Invalidate(); UpdateSelectionSummary(); }), 2, 0); listTools.Controls.Add(Button("清空列表", () => ClearList()), 3, 0);
            middleLayout.Controls.Add(listTools, 0, 2);
            var right = Group("条码预览与导出"); main.Controls.Add(right, 2, 0);
            var rightScroll = new Panel { Dock = DockStyle.Fill, AutoScroll = true }; right.Controls.Add(rightScroll);
            var rightLayout = new TableLayoutPanel { Dock = DockStyle.Top, Height = 385, ColumnCount = 1, RowCount = 8 };
            rightLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 34)); rightLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 105));
            for (int i = 2; i < 8; i++) rightLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 40));
            rightScroll.Controls.Add(rightLayout);
            selectedCode = new Label { Text = "点击列表中的号码查看条码", Dock = DockStyle.Fill, Font = new Font("Consolas", 12), TextAlign = ContentAlignment.MiddleCenter };
            rightLayout.Controls.Add(selectedCode, 0, 0);
            picture = new PictureBox { Dock = DockStyle.Fill, SizeMode = PictureBoxSizeMode.Zoom, BackColor = Color.White, BorderStyle = BorderStyle.FixedSingle };
            rightLayout.Controls.Add(picture, 0, 1);
            copyButton = Button("复制勾选号码", () => CopySelected()); copyButton.Enabled = false; rightLayout.Controls.Add(copyButton, 0, 2);
            exportTextButton = Button("导出勾选号码 TXT", () => ExportSelected(false)); exportTextButton.Enabled = false; rightLayout.Controls.Add(exportTextButton, 0, 3);
            exportCsvButton = Button("导出勾选号码 CSV", () => ExportSelected(true)); exportCsvButton.Enabled = false; rightLayout.Controls.Add(exportCsvButton, 0, 4);
            zipButton = Button("批量导出条码图片 ZIP", () => ExportImages()); zipButton.Enabled = false; rightLayout.Controls.Add(zipButton, 0, 5);
            rightLayout.Controls.Add(Button("保存当前条码 PNG", () => SavePreview()), 0, 6);
            checkButton = Button("批量自检（非平台可用性）", () => CheckCurrentBatch()); checkButton.Enabled = false; rightLayout.Controls.Add(checkButton, 0, 7);
            root.Controls.Add(new Label { Text = "号码由服务器统一分配，防止本系统不同电脑之间重复；清空列表不清除发号记录。\r\n只保证 EAN-13 结构与校验位，不签发 GS1 号码，也不保证亚马逊等平台可用。", Dock = DockStyle.Fill, ForeColor = Color.FromArgb(150,87,26), TextAlign = ContentAlignment.MiddleLeft }, 0, 3);
            // Runs the license check once the window is visible, and only when a session was
            // restored. Without a session the label keeps its initial text.
            form.Shown += (s, e) => { if (session.Length > 0) RefreshLicense(); };
            return form;
        }
        static GroupBox Group(string text) { return new GroupBox { Text = text, Dock = DockStyle.Fill, Padding = new Padding(12), BackColor = Color.White, ForeColor = Color.FromArgb(23,48,64) }; }
        static Label SettingLabel(string text) { return new Label { Text = text, Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft, ForeColor = Color.FromArgb(68,87,100) }; }
        static TextBox AuthInput(TableLayoutPanel parent, string hint, int column) { parent.Controls.Add(SettingLabel(hint), column, 0); var t = new TextBox { Dock = DockStyle.Fill, Margin = new Padding(3, 0, 12, 5) }; parent.Controls.Add(t, column, 1); return t; }
        /// <summary>
        /// Every button funnels its action through this wrapper. The button is disabled while the
        /// action runs, and any exception becomes a warning box. Afterwards the Generate button
        /// follows authorized, the ZIP button stays off while an export is running, and every other
        /// button is simply re-enabled.
        /// </summary>
        static Button Button(string text, Action action) { var b = new Button { Text = text, Dock = DockStyle.Fill, Margin = new Padding(3, 4, 8, 4), FlatStyle = FlatStyle.Flat, BackColor = Color.FromArgb(235, 242, 244), ForeColor = Color.FromArgb(23,48,64) }; b.FlatAppearance.BorderColor = Color.FromArgb(213,226,230); b.Click += (s, e) => { try { b.Enabled = false; action(); } catch (Exception ex) { MessageBox.Show(ex.Message, "操作失败", MessageBoxButtons.OK, MessageBoxIcon.Warning); } finally { b.Enabled = b == generateButton ? authorized : (b != zipButton || !zipExportActive); } }; return b; }
        static void RequireLogin() { if (session.Length == 0) throw new Exception("请先用邮箱验证码登录。"); }
        /// <summary>
        /// Posts payload as JSON to Api + route with a 12-second timeout, adding the bearer token
        /// when authenticated is true, and returns the reply parsed as a dictionary. Failures
        /// always surface as exceptions whose message is meant for the user.
        /// </summary>
        static Dictionary<string,object> Call(string route, object payload, bool authenticated) {
            var request = (HttpWebRequest)WebRequest.Create(Api + route); request.Method = "POST"; request.ContentType = "application/json"; request.Timeout = 12000;
            if (authenticated) request.Headers[HttpRequestHeader.Authorization] = "Bearer " + session;
            var data = Encoding.UTF8.GetBytes(Json.Serialize(payload));
            try {
                using (var stream = request.GetRequestStream()) stream.Write(data, 0, data.Length);
                using (var response = request.GetResponse()) using (var reader = new StreamReader(response.GetResponseStream())) return Json.Deserialize<Dictionary<string,object>>(reader.ReadToEnd());
            } catch (WebException ex) {
                // A JSON error body with an "error" field becomes the user-facing message and
                // propagates. Any other body (no such field, or not JSON at all, as from a gateway)
                // is ignored, so the code falls through to the transport-status messages below.
                if (ex.Response != null) { string error = null; using (var reader = new StreamReader(ex.Response.GetResponseStream())) try { var errorBody = Json.Deserialize<Dictionary<string,object>>(reader.ReadToEnd()); error = Convert.ToString(errorBody["error"]); } catch (Exception) { } if (error != null) throw new Exception(error); }
                // With no usable error body, the transport status chooses the message. TLS and
                // certificate failures, and timeouts, get their own text, and everything else gets
                // a generic network message. The WebException is kept as the inner exception.
                if (ex.Status == WebExceptionStatus.SecureChannelFailure || ex.Status == WebExceptionStatus.TrustFailure) throw new Exception("安全连接失败（TLS 或证书错误），请检查系统时间和 Windows 更新。", ex);
                if (ex.Status == WebExceptionStatus.Timeout) throw new Exception("连接授权服务超时，请稍后重试。", ex);
                throw new Exception("无法连接授权服务，请检查网络或稍后重试。", ex);
            }
        }
        /// <summary>
        /// Asks the service whether this device holds an active license, and sets authorized, the
        /// Generate button and the status label from the answer. Any failure, whether no login, a
        /// network error or a missing field, is caught here, leaves the program unauthorized and
        /// shows the message in the label instead of throwing.
        /// </summary>
        static void RefreshLicense() {
            try { RequireLogin(); var r = Call("/v1/license/status", new { device = device }, true); var active = Convert.ToBoolean(r["active"]); authorized = active; generateButton.Enabled = active; licenseState.ForeColor = active ? Color.DarkGreen : Color.DarkRed;
                // expiresAt is shown in local time when it parses as a date and offset. Otherwise
                // the raw value is shown as received.
                DateTimeOffset expires; var expiry = DateTimeOffset.TryParse(Convert.ToString(r["expiresAt"]), out expires) ? expires.ToLocalTime().ToString("yyyy-MM-dd HH:mm") : Convert.ToString(r["expiresAt"]);
                // The lifetime total is refreshed only for an active license.
                licenseState.Text = active ? "授权有效，截止：" + expiry : "当前电脑尚未激活或授权已到期"; if (active) RefreshStats(); }
            catch (Exception ex) { authorized = false; generateButton.Enabled = false; licenseState.ForeColor = Color.DarkRed; licenseState.Text = "授权验证失败：" + ex.Message; }
        }
        /// <summary>
        /// Fills the lifetime generated-count label. A failure only changes the label text, so it
        /// never blocks the caller.
        /// </summary>
        static void RefreshStats() {
            try { var r = Call("/v1/batches/stats", new { device = device }, true); totalSummary.Text = "累计生成：" + Convert.ToInt64(r["total"]).ToString("N0") + " 个"; }
            catch { totalSummary.Text = "累计生成：服务暂不可用"; }
        }
        /// <summary>
        /// Derives a stable per-machine id: the Windows MachineGuid registry value, or the computer
        /// name if that is missing. It is prefixed with a fixed tag, hashed with SHA-256 and
        /// returned as 64 lowercase hex characters, so the raw machine value is never sent.
        /// </summary>
        static string DeviceId() {
            string machine = "";
            using (var key = Registry.LocalMachine.OpenSubKey("SOFTWARE\\Microsoft\\Cryptography")) if (key != null) machine = Convert.ToString(key.GetValue("MachineGuid"));
            if (string.IsNullOrEmpty(machine)) machine = Environment.MachineName;
            using (SHA256 sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes("ean13-generator-v1:" + machine))).Replace("-", "").ToLowerInvariant();
        }
        /// <summary>
        /// Stores "session\nemail" encrypted with DPAPI for the current Windows user, so only that
        /// user on this machine can read it back.
        /// </summary>
        static void SaveState() {
            Directory.CreateDirectory(Path.GetDirectoryName(StatePath));
            var data = Encoding.UTF8.GetBytes(session + "\n" + email.Text.Trim());
            File.WriteAllBytes(StatePath, ProtectedData.Protect(data, null, DataProtectionScope.CurrentUser));
        }
        /// <summary>
        /// device is computed on every start before the file check, so it is set even when no
        /// session exists. An unreadable or undecryptable file just leaves the user signed out.
        /// </summary>
        static void LoadState() {
            device = DeviceId();
            if (!File.Exists(StatePath)) return;
            try { var lines = Encoding.UTF8.GetString(ProtectedData.Unprotect(File.ReadAllBytes(StatePath), null, DataProtectionScope.CurrentUser)).Split('\n'); session = lines[0]; if (lines.Length > 1) savedEmail = lines[1]; }
            catch { session = ""; }
        }
        /// <summary>
        /// Weights the 12 body digits 1,3,1,3… from the left and returns the digit that lifts the
        /// sum to a multiple of 10. For a sum of 57 that is (10 - 7) % 10 = 3, and for a sum of 60
        /// the outer % 10 turns 10 into 0. It throws on a wrong length or a non-digit.
        /// </summary>
        static char CheckDigit(string twelve) { if (twelve.Length != 12) throw new Exception("主体必须是 12 位数字。"); int sum=0; for(int i=0;i<12;i++){ if(twelve[i]<'0'||twelve[i]>'9') throw new Exception("仅允许数字。"); sum += (twelve[i]-'0') * (i%2==0?1:3);} return (char)('0' + (10 - sum % 10) % 10); }
        /// <summary>
        /// Only the check digit is compared with the computed one. A non-digit in the first 12
        /// characters throws from CheckDigit instead of returning false.
        /// </summary>
        static bool Valid(string code) { return code.Length == 13 && CheckDigit(code.Substring(0,12)) == code[12]; }
        static int SecureRandomBelow(int maximumExclusive) {
            if (maximumExclusive <= 0) throw new ArgumentOutOfRangeException("maximumExclusive");
            // Uniform rejection sampling avoids modulo bias.
            ulong range = 4294967296UL;
            // Largest multiple of maximumExclusive not above 2^32. For 10000, 2^32 % 10000 = 7296,
            // so the boundary is 4294960000. Draws at or above it are discarded, leaving every
            // remainder 0..9999 equally likely.
            ulong boundary = range - range % (ulong)maximumExclusive;
            byte[] bytes = new byte[4];
            using (var generator = RandomNumberGenerator.Create())
            { uint value; do { generator.GetBytes(bytes); value = BitConverter.ToUInt32(bytes, 0); } while (value >= boundary); return (int)(value % (ulong)maximumExclusive); }
        }
        /// <summary>
        /// Fills the manufacturer and item boxes with cryptographically random values. The item
        /// start is drawn from 0..90000, the same upper limit that Generate accepts. An empty
        /// prefix box is first set to 690.
        /// </summary>
        static void RandomizeSegments() {
            string selectedRegion = region.Text.Trim();
            if (selectedRegion.Length == 0) { selectedRegion = "690"; region.Text = selectedRegion; }
            if (!System.Text.RegularExpressions.Regex.IsMatch(selectedRegion, @"^\d{3}$")) throw new Exception("请先选择或输入 3 位前缀；未填写时使用 690。前缀只是号码结构参考，不代表 GS1 注册。");
            prefix.Text = SecureRandomBelow(10000).ToString("D4");
            start.Text = SecureRandomBelow(90001).ToString("D5");
        }
        /// <summary>
        /// Requests one sequential batch from the server. It re-checks the license online first,
        /// validates the three inputs (3, 4 and 5 digits, with a start of at most 90000), sends the
        /// 7-digit prefix and start, and hands the reply to LoadBatch.
        /// </summary>
        static void Generate() {
            RefreshLicense(); if (!authorized) throw new Exception("授权未通过在线验证，暂不能生成。");
            string r = region.Text.Trim(), p = prefix.Text.Trim(), first = start.Text.Trim();
            if (!System.Text.RegularExpressions.Regex.IsMatch(r, @"^\d{3}$") || !System.Text.RegularExpressions.Regex.IsMatch(p, @"^\d{4}$") || !System.Text.RegularExpressions.Regex.IsMatch(first, @"^\d{5}$") || int.Parse(first) > 90000) throw new Exception("请填写 3 位前缀、4 位厂商代码和 5 位商品起始代码（不超过 90000）。也可以先点“随机填写”。");
            string variablePrefix = r + p;
            string fingerprint = variablePrefix + "|sequential|" + first;
            // A new requestId is made only when none is pending or the inputs changed. Retrying
            // the same inputs after a failed call or a rejected reply therefore sends the same id
            // again. It is cleared only after LoadBatch accepts the batch.
            if (pendingRequestId.Length == 0 || pendingRequestFingerprint != fingerprint) { pendingRequestId = Guid.NewGuid().ToString("D"); pendingRequestFingerprint = fingerprint; }
            var result = Call("/v1/batches/generate", new { device = device, requestId = pendingRequestId, variablePrefix = variablePrefix, mode = "sequential", startNumber = first }, true);
            LoadBatch(result); pendingRequestId = ""; pendingRequestFingerprint = ""; RefreshStats();
        }
        /// <summary>
        /// Replaces the current list only when the whole reply passes. Every code must satisfy
        /// Valid, and there must be exactly BatchSize codes with no duplicates. Any failure throws
        /// before codes is touched, so the previous batch stays on screen.
        /// </summary>
        static void LoadBatch(Dictionary<string,object> result) {
            var loaded = new List<string>(BatchSize);
            foreach (object value in (System.Collections.IEnumerable)result["codes"]) { string code = Convert.ToString(value); if (!Valid(code)) throw new Exception("服务器返回了无效的 EAN-13 号码，已拒绝加载。"); loaded.Add(code); }
            if (loaded.Count != BatchSize || new HashSet<string>(loaded).Count != BatchSize) throw new Exception("服务器返回的批次数量或唯一性异常，已拒绝加载。");
            codes.Clear(); codes.AddRange(loaded); currentBatchId = Convert.ToString(result["batchId"]);
            // A new batch starts fully ticked. Setting RowCount drives the virtual grid, and the
            // current cell is put on the first code so the grid and preview begin on the same row.
            allChecked = true; selectionExceptions.Clear(); codeGrid.RowCount = codes.Count; codeGrid.ClearSelection(); codeGrid.CurrentCell = codeGrid.Rows[0].Cells[1]; codeGrid.Invalidate(); emptyHint.Visible = false;
            // Stores the label text in listSummary as well, so the ZIP export can restore it.
            // elapsedMs is converted to seconds, for example 1234 ms shows as 1.23.
            batchSummary.Text = listSummary = "本批 10,000 个 · 服务器用时 " + (Convert.ToDouble(result["elapsedMs"]) / 1000.0).ToString("0.00") + " 秒";
            UpdateSelectionSummary(); exportCsvButton.Enabled = true; exportTextButton.Enabled = true; copyButton.Enabled = true; zipButton.Enabled = true; checkButton.Enabled = true; Preview(codes[0]);
        }
        /// <summary>
        /// Resets the list, selection, batch id and preview, and disables the batch-only buttons.
        /// The old preview image is detached before it is disposed, so the PictureBox never paints
        /// a disposed bitmap.
        /// </summary>
        static void ClearList() { codes.Clear(); currentBatchId = ""; codeGrid.RowCount = 0; allChecked = true; selectionExceptions.Clear(); emptyHint.Visible = true; batchSummary.Text = listSummary = "尚未生成"; selectedCode.Text = "点击列表中的号码查看条码"; Image old = picture.Image; picture.Image = null; if (old != null) old.Dispose(); exportCsvButton.Enabled = false; exportTextButton.Enabled = false; copyButton.Enabled = false; zipButton.Enabled = false; checkButton.Enabled = false; UpdateSelectionSummary(); }
        /// <summary>
        /// Asks the service to check the current batch by id, and shows its format-valid, total and
        /// recorded counts. A batch id exists only after a successful LoadBatch and is cleared by
        /// ClearList.
        /// </summary>
        static void CheckCurrentBatch() { if (currentBatchId.Length == 0) throw new Exception("请先生成或打开一个批次。"); var r = Call("/v1/batches/check", new { device = device, batchId = currentBatchId }, true); MessageBox.Show("格式及校验位通过：" + Convert.ToInt32(r["formatValid"]).ToString("N0") + " / " + Convert.ToInt32(r["count"]).ToString("N0") + "\r\n本系统发号记录：" + Convert.ToInt32(r["recorded"]).ToString("N0") + "\r\n\r\n此检测不验证 GS1 注册或亚马逊等平台是否接受。", "批量自检"); }
        /// <summary>
        /// Builds n codes locally from a digit prefix p of at most 8 digits. It fills the remaining
        /// 12 - p.Length body digits either sequentially from startNumber or randomly, then appends
        /// the check digit. space is the number of possible bodies, for example 10^6 for a 6-digit
        /// prefix.
        /// </summary>
        static List<string> CreateBatch(string p, bool sequential, string startNumber, int n) {
            foreach (char ch in p) if (ch < '0' || ch > '9') throw new Exception("前缀只能填写数字。");
            if (p.Length > 8) throw new Exception("固定生成 10,000 个时，前缀最多 8 位。");
            long space = 1; for (int i = p.Length; i < 12; i++) space *= 10;
            if (n > space) throw new Exception("当前前缀下的号段不足。");
            var result = new List<string>(n); var seen = new HashSet<string>(); int width = 12 - p.Length;
            if (sequential) {
                if (p.Length == 0) throw new Exception("连续生成请填写前缀。");
                // The whole run must fit the number range: start 0 with n 10000 under a 6-digit
                // prefix reaches 9999, below 10^6. Each number is zero-padded to the free width.
                long first; if (!long.TryParse(startNumber, out first) || first < 0 || first + n > space) throw new Exception("起始序号超出号段范围。");
                for (long i = first; i < first + n; i++) { var body = p + i.ToString().PadLeft(width, '0'); result.Add(body + CheckDigit(body)); }
            } else {
                using (var rng = new System.Security.Cryptography.RNGCryptoServiceProvider()) { var bytes = new byte[Math.Max(16, width)]; int tries=0;
                    // Random digits are taken from bytes below 250, because 250 is a multiple of
                    // 10, so byte % 10 is unbiased. A draw that yields too few digits is skipped,
                    // duplicates are dropped through seen, and attempts are capped at n*50 + 1000.
                    while (result.Count < n && tries++ < n*50 + 1000) { rng.GetBytes(bytes); var sb = new StringBuilder(p); for (int i=0;i<bytes.Length && sb.Length<12;i++) if (bytes[i] < 250) sb.Append((char)('0' + bytes[i]%10)); if (sb.Length!=12) continue; var code = sb.ToString()+CheckDigit(sb.ToString()); if (seen.Add(code)) result.Add(code); } }
                if (result.Count < n) throw new Exception("未能生成足够的唯一号码，请缩短前缀。");
            }
            return result;
        }
        /// <summary>
        /// Example: with allChecked true and the exceptions {3}, row 3 is unticked and every other
        /// row is ticked. With allChecked false, the same set means only row 3 is ticked.
        /// </summary>
        static bool IsChecked(int index) { return allChecked ? !selectionExceptions.Contains(index) : selectionExceptions.Contains(index); }
        /// <summary>
        /// A row whose new value matches the default is removed from the exceptions, and any other
        /// row is added, so the set only ever holds rows that differ from allChecked.
        /// </summary>
        static void SetChecked(int index, bool value) { if (value == allChecked) selectionExceptions.Remove(index); else selectionExceptions.Add(index); }
        /// <summary>
        /// Counts ticked rows from the set size alone: with 10,000 codes, allChecked true and 2
        /// exceptions, it shows 9,998.
        /// </summary>
        static void UpdateSelectionSummary() { int selected = allChecked ? codes.Count - selectionExceptions.Count : selectionExceptions.Count; selectionSummary.Text = "已勾选 " + selected.ToString("N0") + " / " + codes.Count.ToString("N0") + " 个"; }
        /// <summary>
        /// Returns the ticked codes in list order, and throws when none are ticked, so every export
        /// and copy path stops early on an empty selection.
        /// </summary>
        static List<string> SelectedCodes() { var result = new List<string>(); for (int i = 0; i < codes.Count; i++) if (IsChecked(i)) result.Add(codes[i]); if (result.Count == 0) throw new Exception("请先勾选至少一个号码。"); return result; }
        /// <summary>
        /// Swaps in a freshly drawn barcode and disposes the previous bitmap only after replacing
        /// it.
        /// </summary>
        static void Preview(string code) { selectedCode.Text = code; Image old = picture.Image; picture.Image = Draw(code); if (old != null) old.Dispose(); }
        /// <summary>
        /// Saves the image shown in the preview, named after the code in the label.
        /// </summary>
        static void SavePreview() { if (codes.Count == 0 || picture.Image == null) throw new Exception("请先生成一批号码。"); using (var d = new SaveFileDialog { Filter = "PNG 图片|*.png", FileName = selectedCode.Text + ".png" }) if (d.ShowDialog() == DialogResult.OK) picture.Image.Save(d.FileName, ImageFormat.Png); }
        static void CopySelected() { var selected = SelectedCodes(); Clipboard.SetText(string.Join(Environment.NewLine, selected.ToArray())); MessageBox.Show("已复制 " + selected.Count.ToString("N0") + " 个号码。", "复制完成"); }
        /// <summary>
        /// Writes PNGs of the ticked codes into a ZIP on a BackgroundWorker, so the UI stays
        /// responsive. chosen is a separate list, so clearing or replacing the batch meanwhile does
        /// not change what is written. Progress reports carry the count of images done, not a
        /// percentage.
        /// </summary>
        static void ExportImages() {
            var chosen = SelectedCodes();
            using (var dialog = new SaveFileDialog { Filter = "ZIP 压缩包|*.zip", FileName = "ean13-images.zip" }) {
                if (dialog.ShowDialog() != DialogResult.OK) return;
                string destination = dialog.FileName;
                zipExportActive = true; zipButton.Enabled = false; batchSummary.Text = "正在打包条码图片 0 / " + chosen.Count.ToString("N0");
                var worker = new BackgroundWorker { WorkerReportsProgress = true };
                // The destination file is created, or truncated, on the worker thread. If drawing
                // or writing fails, the partial file stays behind, and the completed handler
                // reports the error.
                worker.DoWork += (s, e) => { using (var output = new FileStream(destination, FileMode.Create, FileAccess.Write)) WriteImagesZip(output, chosen, progress => worker.ReportProgress(progress)); };
                worker.ProgressChanged += (s, e) => batchSummary.Text = "正在打包条码图片 " + e.ProgressPercentage.ToString("N0") + " / " + chosen.Count.ToString("N0");
                worker.RunWorkerCompleted += (s, e) => {
                    // The ZIP button is re-enabled only if a batch is still loaded, and the summary
                    // goes back to the list's own, because the list may have been cleared during the export.
                    zipExportActive = false; zipButton.Enabled = codes.Count > 0; batchSummary.Text = listSummary;
                    if (e.Error != null) MessageBox.Show("导出失败，目标文件可能不完整：" + e.Error.Message, "导出失败", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    else MessageBox.Show("已导出 " + chosen.Count.ToString("N0") + " 张条码图片。", "导出完成");
                    worker.Dispose();
                };
                worker.RunWorkerAsync();
            }
        }
        /// <summary>
        /// Streams one PNG entry per code into a ZIP on destination. The archive is opened with
        /// leaveOpen, so the caller keeps ownership of the stream and can read it back afterwards.
        /// progress, when given, is called after every 100 images and after the last one.
        /// </summary>
        static void WriteImagesZip(Stream destination, IList<string> chosen, Action<int> progress) {
            using (var archive = new ZipArchive(destination, ZipArchiveMode.Create, true)) {
                for (int i = 0; i < chosen.Count; i++) {
                    // This is a streaming ZIP writer: only the ZIP directory is in memory, not every PNG at once.
                    var entry = archive.CreateEntry(chosen[i] + ".png", CompressionLevel.Fastest);
                    // Each bitmap and its PNG bytes are disposed before the next code is drawn, so
                    // memory holds only one image at a time.
                    using (var bitmap = Draw(chosen[i])) using (var memory = new MemoryStream()) { bitmap.Save(memory, ImageFormat.Png); using (var output = entry.Open()) { byte[] data = memory.ToArray(); output.Write(data, 0, data.Length); } }
                    if (progress != null && ((i + 1) % 100 == 0 || i + 1 == chosen.Count)) progress(i + 1);
                }
            }
        }
        /// <summary>
        /// Builds the 95-module bar string: the start guard "101", six left digits encoded with A
        /// or B as the Parity row for code[0] chooses, the centre guard "01010", six right digits
        /// encoded with C, and the end guard "101". That is 3 + 42 + 5 + 42 + 3 = 95. The first
        /// digit gets no bars of its own.
        /// </summary>
        static string Encode(string code) { string result = "101"; string side = Parity[code[0]-'0']; for (int i=1;i<=6;i++) result += (side[i-1]=='A'?A:B)[code[i]-'0']; result += "01010"; for (int i=7;i<13;i++) result += C[code[i]-'0']; return result + "101"; }
        /// <summary>
        /// Draws each '1' module as a black bar 3 px wide and 93 px tall starting at x = 20, so the
        /// 95 modules span x = 20 to 305 on the 350×130 canvas. The code text is drawn underneath
        /// at y = 104. The caller owns the returned bitmap and must dispose it.
        /// </summary>
        static Bitmap Draw(string code) { string bits = Encode(code); var image=new Bitmap(350,130); using(var g=Graphics.FromImage(image)) { g.Clear(Color.White); for(int i=0;i<bits.Length;i++) if(bits[i]=='1') g.FillRectangle(Brushes.Black, 20 + i*3, 8, 3, 93); using(var font=new Font("Consolas", 14)) g.DrawString(code, font, Brushes.Black, 60, 104);} return image; }
        /// <summary>
        /// Writes the ticked codes one per line in UTF-8 with a byte-order mark. The CSV form adds
        /// an "EAN13" header and wraps each code as ="…", so spreadsheet programs treat it as text
        /// and keep leading zeros.
        /// </summary>
        static void ExportSelected(bool csv) { var selected = SelectedCodes(); using (var d = new SaveFileDialog { Filter = csv ? "CSV 文件|*.csv" : "文本文件|*.txt", FileName = csv ? "ean13-selected.csv" : "ean13-selected.txt" }) if (d.ShowDialog()==DialogResult.OK) using (var w=new StreamWriter(d.FileName,false,new UTF8Encoding(true))) { if(csv) w.WriteLine("EAN13"); foreach(var code in selected) w.WriteLine(csv ? "=\"" + code + "\"" : code); } }
    }
}
