/*
 * Drives the generator's executable and main form through the App helper, with one test for each
 * user-facing job and then the batch-loading rules and error paths those jobs depend on. Most
 * tests run inside App.Ui, log in with App.Login and load a server batch with App.Batch. They
 * press buttons by caption through App.Click, which returns the messages shown, or reach private
 * members by name through App.Run, App.Get and App.Set. The shared collection makes xUnit run
 * these tests one at a time, because they share process-wide state: the EAN_API variable,
 * App.SaveAs and files under App.Data. Tests that change that state restore it in finally blocks.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Text;
using System.Windows.Forms;
using Xunit;

namespace EanGenerator.Tests {
    /// <summary>One test a job of ../shared/JOBS.md, then the rules and error paths the jobs rest on.</summary>
    [Collection("app")]
    public class JobTests {
        /// <summary>
        /// The licence label's refusal text, which every logged-in test here expects instead of a
        /// granted licence.
        /// </summary>
        const string Refused = "当前电脑尚未激活或授权已到期";
        static string Exe { get { return Path.Combine(App.Dir, "EanGenerator.exe"); } }
        /// <summary>
        /// Reads all of standard output before WaitForExit, so a child that fills its output pipe
        /// cannot block while the test waits for it to exit.
        /// </summary>
        static int ExitCode(string args, out string output) {
            using (var p = App.Mono(Exe, args)) { output = p.StandardOutput.ReadToEnd(); p.WaitForExit(); return p.ExitCode; }
        }
        static Label Label(string field) { return App.Get<Label>(field); }

        /// <summary>
        /// The device value must be exactly 64 lowercase hex characters, and the generate button
        /// starts disabled.
        /// </summary>
        [Fact] public void Start_ShowsMainWindowWithThisComputersDevice() {
            App.Ui(form => {
                Assert.Equal("EAN-13 批量生成器 v1.2.3", form.Text);
                Assert.Matches("^[0-9a-f]{64}$", App.Get<string>("device"));
                Assert.False(App.Get<Button>("generateButton").Enabled);
            });
        }

        [Fact] public void SelfTest_PassesWithExitCodeZero() {
            string output;
            Assert.Equal(0, ExitCode("--self-test", out output));
            Assert.Contains("EAN check digit tests passed", output);
        }

        /// <summary>
        /// The first run uses the harness's default server and must exit with 0. EAN_API is then
        /// pointed at a local listener that answers with 503, which must give exit code 3. Once the
        /// listener is stopped, the unreachable address must give 4.
        /// </summary>
        [Fact] public void ConnectionTest_ExitCodeFollowsTheServersAnswer() {
            string output;
            Assert.Equal(0, ExitCode("--connection-test", out output));
            var listener = new HttpListener(); string url = "http://127.0.0.1:" + App.FreePort();
            listener.Prefixes.Add(url + "/"); listener.Start();
            // BeginGetContext is called once, so only the first request to this listener gets the
            // 503 answer.
            listener.BeginGetContext(r => { var c = listener.EndGetContext(r); c.Response.StatusCode = 503; c.Response.Close(); }, null);
            try {
                Environment.SetEnvironmentVariable("EAN_API", url);
                Assert.Equal(3, ExitCode("--connection-test", out output));
                listener.Stop();
                Assert.Equal(4, ExitCode("--connection-test", out output));
            } finally { Environment.SetEnvironmentVariable("EAN_API", App.Url); listener.Close(); }
        }

        /// <summary>
        /// A valid address must both show the confirmation and leave a six-digit code that
        /// App.CodeFor can read. An address without an at sign must give the invalid-address
        /// message.
        /// </summary>
        [Fact] public void SendCode_ConfirmsOrShowsTheServersError() {
            App.Ui(form => {
                App.Get<TextBox>("email").Text = "send@example.com";
                Assert.Equal(new[] { "验证码已发送，请查看邮箱。" }, App.Click(form, "发送验证码"));
                Assert.Matches(@"^\d{6}$", App.CodeFor("send@example.com"));
                App.Get<TextBox>("email").Text = "no-address";
                Assert.Equal(new[] { "邮箱地址无效。" }, App.Click(form, "发送验证码"));
            });
        }

        [Fact] public void EmailLogin_SavesTheEncryptedSessionAndShowsTheLicence() {
            App.Ui(form => {
                App.Get<TextBox>("email").Text = "login@example.com"; App.Click(form, "发送验证码");
                // Picks a code that cannot match the issued one: 111111 if the issued code is
                // 000000, otherwise 000000. This makes the wrong-code message certain.
                App.Get<TextBox>("otp").Text = App.CodeFor("login@example.com") == "000000" ? "111111" : "000000";
                Assert.Equal(new[] { "验证码错误或已过期。" }, App.Click(form, "邮箱登录"));
                // Blanking the session first means any token read afterwards must come from this
                // login.
                App.Set("session", "");
                App.Login(form, "login@example.com");
                string token = App.Get<string>("session"), file = Path.Combine(App.Data, "EAN13Generator", "session.dat");
                Assert.Matches("^[0-9a-f]{32}$", token);
                // The only check on the session file's encryption is that the token does not
                // appear in it as plain UTF-8 text.
                Assert.DoesNotContain(token, Encoding.UTF8.GetString(File.ReadAllBytes(file)));
                Assert.Equal(Refused, Label("licenseState").Text);
            });
        }

        [Fact] public void SavedSession_IsReadAtTheNextStartAndCheckedOnceShown() {
            App.Ui(form => App.Login(form, "saved@example.com"));
            string token = App.Get<string>("session");
            // Both fields are blanked before the second App.Ui, so matching values there must have
            // been read back from saved data at start.
            App.Set("session", ""); App.Set("savedEmail", "");
            App.Ui(form => {
                Assert.Equal(token, App.Get<string>("session"));
                Assert.Equal("saved@example.com", App.Get<TextBox>("email").Text);
                // The licence check finishes only after the form is shown, so the test waits for
                // the label to leave its initial text before asserting the refusal.
                App.Wait(() => Label("licenseState").Text != "尚未验证授权");
                Assert.Equal(Refused, Label("licenseState").Text);
            });
        }

        [Fact] public void LicenceStatus_RefusedOrUnreachableLeavesGenerationOff() {
            App.Ui(form => {
                App.Login(form, "licence@example.com");
                // Forces the authorised state and enables the button by hand, so that
                // RefreshLicense is seen to switch both off again.
                App.Set("authorized", true); App.Get<Button>("generateButton").Enabled = true;
                App.Run("RefreshLicense");
                Assert.Equal(Refused, Label("licenseState").Text);
                Assert.False(App.Get<bool>("authorized")); Assert.False(App.Get<Button>("generateButton").Enabled);
                App.Set("authorized", true);
                // The refresh must also clear authorisation when the server cannot be reached, not
                // only when it refuses.
                App.Offline(() => App.Run("RefreshLicense"));
                Assert.Equal("授权验证失败：无法连接授权服务，请检查网络或稍后重试。", Label("licenseState").Text);
                Assert.False(App.Get<bool>("authorized")); Assert.False(App.Get<Button>("generateButton").Enabled);
            });
        }

        [Fact] public void Activate_NeedsLoginThenShowsTheRefusal() {
            App.Ui(form => {
                App.Set("session", "");
                // With no session, activation stops at the login prompt before any key is sent.
                Assert.Equal(new[] { "请先用邮箱验证码登录。" }, App.Click(form, "激活本机"));
                App.Login(form, "activate@example.com");
                App.Get<TextBox>("key").Text = "ANY-KEY";
                Assert.Equal(new[] { "激活码无效或已被使用，本机未能激活。" }, App.Click(form, "激活本机"));
                Assert.False(App.Get<bool>("authorized"));
            });
        }

        /// <summary>
        /// With an empty region, random fill must choose 690 without any message, a four-digit
        /// prefix and a five-digit start from 0 to 90000 inclusive.
        /// </summary>
        [Fact] public void RandomFill_FillsTheSegmentsAndChecksThePrefix() {
            App.Ui(form => {
                var region = App.Get<ComboBox>("region");
                region.Text = "";
                Assert.Empty(App.Click(form, "随机填写厂商和商品代码"));
                Assert.Equal("690", region.Text);
                Assert.Matches(@"^\d{4}$", App.Get<TextBox>("prefix").Text);
                Assert.Matches(@"^\d{5}$", App.Get<TextBox>("start").Text);
                Assert.InRange(int.Parse(App.Get<TextBox>("start").Text), 0, 90000);
                // A two-digit region gets a message that begins with the three-digit prompt, and
                // the prefix box stays empty.
                region.Text = "12"; App.Get<TextBox>("prefix").Text = "";
                Assert.StartsWith("请先选择或输入 3 位前缀", App.Click(form, "随机填写厂商和商品代码").Single());
                Assert.Equal("", App.Get<TextBox>("prefix").Text);
            });
        }

        [Fact] public void Generate_IsRefusedByTheLicenceThenBehindItLoadsTheBatch() {
            App.Ui(form => {
                App.Login(form, "generate@example.com");
                App.Run("RefreshStats"); string total = Label("totalSummary").Text;
                App.Get<TextBox>("prefix").Text = "1234";
                // Without activation, Generate throws the licence refusal. The total must read the
                // same before and after, so a refused request adds nothing to it.
                var refusal = Assert.Throws<Exception>(() => App.Run("Generate"));
                Assert.Equal("授权未通过在线验证，暂不能生成。", refusal.Message);
                App.Run("RefreshStats"); Assert.Equal(total, Label("totalSummary").Text);
                // App.Batch then loads a batch as the server returned it. The grid must hold all
                // 10,000 codes in the server's order, the current batch id must match, and the
                // export and check buttons become enabled.
                var result = App.Batch();
                Assert.Equal(((System.Collections.ArrayList)result["codes"]).Cast<string>(), App.Codes());
                Assert.Equal(10000, App.Get<DataGridView>("codeGrid").RowCount);
                Assert.Equal(result["batchId"], App.Get<string>("currentBatchId"));
                Assert.StartsWith("本批 10,000 个 · 服务器用时 ", Label("batchSummary").Text);
                Assert.True(App.Get<Button>("exportCsvButton").Enabled && App.Get<Button>("zipButton").Enabled && App.Get<Button>("checkButton").Enabled);
            });
        }

        [Fact] public void Selection_CountsExceptionsOnEitherDefaultInListOrder() {
            App.Ui(form => {
                App.Login(form, "select@example.com"); App.Batch();
                var grid = App.Get<DataGridView>("codeGrid"); var codes = App.Codes();
                // Every row starts ticked, so the summary reads 10,000 of 10,000 right after
                // loading.
                Assert.Equal("已勾选 10,000 / 10,000 个", Label("selectionSummary").Text);
                // Ticks are changed through cell values, and the summary and SelectedCodes must
                // follow each change.
                grid.Rows[1].Cells[0].Value = false;
                Assert.Equal("已勾选 9,999 / 10,000 个", Label("selectionSummary").Text);
                Assert.DoesNotContain(codes[1], (List<string>)App.Run("SelectedCodes"));
                App.Click(form, "取消全选");
                Assert.Equal("已勾选 0 / 10,000 个", Label("selectionSummary").Text);
                // Row 7 is ticked, then row 2, then row 7 is unticked and ticked again. The result
                // must still be codes[2] then codes[7] with a count of 2, so repeated toggles
                // neither duplicate nor reorder entries and ticking order does not matter.
                grid.Rows[7].Cells[0].Value = true; grid.Rows[2].Cells[0].Value = true; grid.Rows[7].Cells[0].Value = false; grid.Rows[7].Cells[0].Value = true;
                Assert.Equal(new[] { codes[2], codes[7] }, (List<string>)App.Run("SelectedCodes"));
                Assert.Equal("已勾选 2 / 10,000 个", Label("selectionSummary").Text);
                // Selecting all again must return the full list in its original order.
                App.Click(form, "全选");
                Assert.Equal(codes, (List<string>)App.Run("SelectedCodes"));
            });
        }

        [Fact] public void ClearList_EmptiesTheListButTheServerKeepsItsRecord() {
            App.Ui(form => {
                App.Login(form, "clear@example.com"); var batch = App.Batch();
                App.Click(form, "清空列表");
                Assert.Empty(App.Codes()); Assert.Equal(0, App.Get<DataGridView>("codeGrid").RowCount);
                Assert.Null(App.Get<PictureBox>("picture").Image); Assert.Equal("", App.Get<string>("currentBatchId"));
                Assert.Equal("已勾选 0 / 0 个", Label("selectionSummary").Text);
                Assert.False(App.Get<Button>("copyButton").Enabled || App.Get<Button>("exportTextButton").Enabled || App.Get<Button>("exportCsvButton").Enabled || App.Get<Button>("zipButton").Enabled || App.Get<Button>("checkButton").Enabled);
                // Calls the check endpoint directly with the device and the cleared batch's id.
                // The server must still report 10,000 recorded codes, so clearing the list only
                // affects the form.
                Assert.Equal(10000, Convert.ToInt32(((Dictionary<string, object>)App.Run("Call", "/v1/batches/check", new { device = App.Get<string>("device"), batchId = batch["batchId"] }, true))["recorded"]));
            });
        }

        [Fact] public void Preview_DrawsTheEnteredRowAndSavesItAsPng() {
            App.Ui(form => {
                App.Login(form, "preview@example.com"); App.Batch();
                var grid = App.Get<DataGridView>("codeGrid"); string code = App.Codes()[3], path = Path.Combine(App.Data, "preview.png");
                // Moving the current cell to row 3 must update the selected-code label. The PNG
                // save then offers the code plus .png, and App.SaveAs supplies the path the dialog
                // returns.
                grid.CurrentCell = grid.Rows[3].Cells[1];
                Assert.Equal(code, Label("selectedCode").Text);
                App.SaveAs = path;
                try { Assert.Equal(new[] { "dialog " + code + ".png" }, App.Click(form, "保存当前条码 PNG")); } finally { App.SaveAs = null; }
                string bits = (string)App.Run("Encode", code);
                Assert.Equal(95, bits.Length);
                // Encode gives 95 module bits. The test reads row 50 at x = 21 + 3i for module i,
                // so module 0 is read at x 21 and module 94 at x 303. Each pixel must be dark
                // exactly where the bit is 1.
                using (var image = new Bitmap(path)) for (int i = 0; i < 95; i++) Assert.Equal(bits[i] == '1', image.GetPixel(21 + i * 3, 50).GetBrightness() < 0.5);
            });
        }

        [Fact] public void Copy_PutsTheCheckedCodesOnTheClipboardOrAsksForOne() {
            App.Ui(form => {
                App.Login(form, "copy@example.com"); App.Batch();
                App.Click(form, "取消全选");
                // With nothing ticked, copying asks for a selection instead of clearing the
                // clipboard.
                Assert.Equal(new[] { "请先勾选至少一个号码。" }, App.Click(form, "复制勾选号码"));
                var grid = App.Get<DataGridView>("codeGrid"); grid.Rows[4].Cells[0].Value = true; grid.Rows[9].Cells[0].Value = true;
                Assert.Equal(new[] { "已复制 2 个号码。" }, App.Click(form, "复制勾选号码"));
                // The clipboard holds the ticked codes in list order, joined by
                // Environment.NewLine with nothing after the last one.
                Assert.Equal(App.Codes()[4] + Environment.NewLine + App.Codes()[9], Clipboard.GetText());
            });
        }

        [Fact] public void ExportTextAndCsv_WriteUtf8WithBom() {
            App.Ui(form => {
                App.Login(form, "export@example.com"); App.Batch();
                App.Click(form, "取消全选");
                var grid = App.Get<DataGridView>("codeGrid"); grid.Rows[0].Cells[0].Value = true; grid.Rows[5].Cells[0].Value = true;
                string[] codes = { App.Codes()[0], App.Codes()[5] }, text = { Path.Combine(App.Data, "a.txt"), Path.Combine(App.Data, "a.csv") };
                try {
                    App.SaveAs = text[0]; Assert.Equal(new[] { "dialog ean13-selected.txt" }, App.Click(form, "导出勾选号码 TXT"));
                    App.SaveAs = text[1]; Assert.Equal(new[] { "dialog ean13-selected.csv" }, App.Click(form, "导出勾选号码 CSV"));
                } finally { App.SaveAs = null; }
                // Both files must begin with the UTF-8 byte order mark EF BB BF.
                foreach (string file in text) Assert.Equal(new byte[] { 0xEF, 0xBB, 0xBF }, File.ReadAllBytes(file).Take(3));
                Assert.Equal(codes, File.ReadAllLines(text[0]));
                // The CSV has an EAN13 header and writes each code as an ="…" formula, which
                // spreadsheets keep as text rather than as a number.
                Assert.Equal(new[] { "EAN13", "=\"" + codes[0] + "\"", "=\"" + codes[1] + "\"" }, File.ReadAllLines(text[1]));
            });
        }

        [Fact] public void ExportImagesZip_WritesOnePngPerCheckedCodeWithProgress() {
            App.Ui(form => {
                App.Login(form, "zip@example.com"); App.Batch();
                App.Click(form, "取消全选");
                var grid = App.Get<DataGridView>("codeGrid"); for (int i = 0; i < 150; i++) grid.Rows[i].Cells[0].Value = true;
                // Records every text the summary label takes during the export. Progress must
                // appear at 0, 100 and 150 of 150, and then the label returns to its loaded text.
                // For 150 codes, that means one update at the start, one after the first hundred
                // and one at the end.
                string loaded = Label("batchSummary").Text; var progress = new List<string>(); Label("batchSummary").TextChanged += (s, e) => progress.Add(Label("batchSummary").Text);
                string path = Path.Combine(App.Data, "images.zip");
                App.SaveAs = path;
                try { App.Click(form, "批量导出条码图片 ZIP"); } finally { App.SaveAs = null; }
                // Packing finishes after the click returns, so the completion message is awaited
                // through App.Until.
                Assert.Contains("已导出 150 张条码图片。", App.Until("已导出"));
                Assert.Equal(new[] { "正在打包条码图片 0 / 150", "正在打包条码图片 100 / 150", "正在打包条码图片 150 / 150", loaded }, progress);
                using (var zip = ZipFile.OpenRead(path)) {
                    // Entries must be named code.png for the first 150 rows in list order, and
                    // none may be empty. Afterwards the ZIP button is enabled again.
                    Assert.Equal(App.Codes().Take(150).Select(c => c + ".png"), zip.Entries.Select(e => e.FullName));
                    Assert.All(zip.Entries, e => Assert.True(e.Length > 0));
                }
                Assert.True(App.Get<Button>("zipButton").Enabled);
            });
        }

        [Fact] public void BatchSelfCheck_ShowsTheServersCounts() {
            App.Ui(form => {
                App.Login(form, "check@example.com"); App.Batch();
                // The message gives 10,000 of 10,000 passing format and check digit, then, after a
                // CRLF, 10,000 codes recorded by the server.
                Assert.StartsWith("格式及校验位通过：10,000 / 10,000\r\n本系统发号记录：10,000", App.Click(form, "批量自检（非平台可用性）").Single());
            });
        }

        [Fact] public void RunningTotal_CountsThisComputersBatches() {
            App.Ui(form => {
                App.Login(form, "total@example.com");
                // Parses the total by stripping the label's surrounding text and commas, so a
                // label showing 12,345 gives 12345.
                App.Run("RefreshStats"); long before = long.Parse(Label("totalSummary").Text.Replace("累计生成：", "").Replace(" 个", "").Replace(",", ""));
                App.Batch(); App.Run("RefreshStats");
                // Each batch must add exactly 10,000, formatted with N0 grouping.
                Assert.Equal("累计生成：" + (before + 10000).ToString("N0") + " 个", Label("totalSummary").Text);
                App.Offline(() => App.Run("RefreshStats"));
                // When the server cannot be reached, the number is replaced by the unavailable
                // text instead of keeping the old total.
                Assert.Equal("累计生成：服务暂不可用", Label("totalSummary").Text);
            });
        }

        [Fact] public void LoadBatch_RefusesShortDuplicateOrInvalidBatchesAndKeepsTheOldOne() {
            App.Ui(form => {
                App.Login(form, "refuse@example.com"); App.Batch();
                var old = new List<string>(App.Codes()); string id = App.Get<string>("currentBatchId");
                var shortBatch = old.Take(9999).ToList();
                // This list has 10,000 entries with the first code twice, so only the uniqueness
                // rule can reject it.
                var duplicate = old.Take(9999).Concat(new[] { old[0] }).ToList();
                // Replaces the last code's check digit with the next digit mod 10, so a final 9
                // becomes 0. The code keeps 13 digits but fails its check.
                var invalid = old.Take(9999).Concat(new[] { old[9999].Substring(0, 12) + (char)('0' + (old[9999][12] - '0' + 1) % 10) }).ToList();
                foreach (var codes in new[] { shortBatch, duplicate, invalid }) {
                    // LoadBatch gets the same shape as a server reply: batchId, codes and
                    // elapsedMs.
                    var error = Assert.Throws<Exception>(() => App.Run("LoadBatch", new Dictionary<string, object> { { "batchId", "other" }, { "codes", codes }, { "elapsedMs", 1 } }));
                    // The short and duplicate lists share one message, and only the bad check
                    // digit gets the invalid-code message. After every refusal, the old codes and
                    // batch id must still be loaded.
                    Assert.Equal(codes == invalid ? "服务器返回了无效的 EAN-13 号码，已拒绝加载。" : "服务器返回的批次数量或唯一性异常，已拒绝加载。", error.Message);
                    Assert.Equal(old, App.Codes()); Assert.Equal(id, App.Get<string>("currentBatchId"));
                }
            });
        }

        [Fact] public void Call_TurnsARefusalIntoItsErrorAndADeadServerIntoTheConnectionMessage() {
            App.Ui(form => {
                App.Set("session", "unknown-token");
                // An unknown token makes the stats call, which is passed true, fail with the
                // expired-login message.
                var refusal = Assert.Throws<Exception>(() => App.Run("Call", "/v1/batches/stats", new { device = "x" }, true));
                Assert.Equal("登录已失效，请重新用邮箱验证码登录。", refusal.Message);
                // With the server offline, the request-code call, which is passed false, must fail
                // with the connection message instead of a raw network error.
                App.Offline(() => Assert.Equal("无法连接授权服务，请检查网络或稍后重试。", Assert.Throws<Exception>(() => App.Run("Call", "/v1/auth/request-code", new { email = "a@b.c" }, false)).Message));
            });
        }
    }
}
