// Test helpers: the server stand-in from stubs/ on a free loopback port, reflection over the built
// EanGeneratorApp.Program, and one UI thread whose timer answers the message boxes and file
// dialogs that the program opens (Mono's own dialog forms, since the tests run under Mono).
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace EanGenerator.Tests {
    [CollectionDefinition("app")] public class AppCollection : ICollectionFixture<App> { }

    public sealed class App : IDisposable {
        const BindingFlags Any = BindingFlags.Static | BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public;
        public static readonly string Dir = Path.GetDirectoryName(new Uri(typeof(App).Assembly.CodeBase).LocalPath), Data = Path.Combine(Path.GetTempPath(), "ean-tests-" + Guid.NewGuid().ToString("N"));
        public static readonly string Url = "http://127.0.0.1:" + FreePort();
        public static Type Program;
        static readonly List<string> serverLines = new List<string>();
        static Process server;
        static Thread ui;
        static readonly List<string> shown = new List<string>();
        static readonly BlockingCollection<Action> work = new BlockingCollection<Action>();
        static int batches;
        /// <summary>The path that the next file dialog is answered with; null cancels it.</summary>
        public static string SaveAs;

        /// <summary>Made once for the collection, before its first test: nothing of the program is touched before this.</summary>
        public App() {
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Data);
            Environment.SetEnvironmentVariable("EAN_API", Url);
            ui = new Thread(() => { foreach (var action in work.GetConsumingEnumerable()) action(); }) { IsBackground = true };
            ui.SetApartmentState(ApartmentState.STA); ui.Start();
            server = Mono(Path.Combine(Dir, "EanLicenseServer.exe"), Url.Split(':')[2]);
            new Thread(() => { for (string line; (line = server.StandardOutput.ReadLine()) != null; ) lock (serverLines) serverLines.Add(line); }) { IsBackground = true }.Start();
            OnUi(() => Wait(() => { lock (serverLines) return serverLines.Count > 0; }));
            Program = Assembly.LoadFrom(Path.Combine(Dir, "EanGenerator.exe")).GetType("EanGeneratorApp.Program", true);
        }
        public void Dispose() {
            work.CompleteAdding(); ui.Join();
            try { server.Kill(); } catch (InvalidOperationException) { }
            if (Directory.Exists(Data)) Directory.Delete(Data, true);
        }

        public static int FreePort() { var l = new TcpListener(IPAddress.Loopback, 0); l.Start(); int port = ((IPEndPoint)l.LocalEndpoint).Port; l.Stop(); return port; }
        public static Process Mono(string exe, string args) {
            return Process.Start(new ProcessStartInfo("mono", "\"" + exe + "\" " + args) { UseShellExecute = false, RedirectStandardOutput = true });
        }
        public static void Wait(Func<bool> done) {
            for (var clock = Stopwatch.StartNew(); !done(); Thread.Sleep(20)) { Application.DoEvents(); if (clock.Elapsed.TotalSeconds > 30) throw new TimeoutException(); }
        }

        public static object Run(string method, params object[] args) {
            try { return Program.GetMethod(method, Any).Invoke(null, args); }
            catch (TargetInvocationException e) { ExceptionDispatchInfo.Capture(e.InnerException).Throw(); throw; }
        }
        public static T Get<T>(string field) { return (T)Program.GetField(field, Any).GetValue(null); }
        public static void Set(string field, object value) { Program.GetField(field, Any).SetValue(null, value); }
        static object Private(object owner, string field) {
            for (var type = owner.GetType(); ; type = type.BaseType) { var found = type.GetField(field, Any); if (found != null) return found.GetValue(owner); }
        }

        /// <summary>Runs the action on the one UI thread of the tests: Mono hands a BackgroundWorker's events to the first thread that used WinForms.</summary>
        static void OnUi(Action action) {
            Exception failure = null; var done = new ManualResetEventSlim();
            work.Add(() => { try { action(); } catch (Exception e) { failure = e; } finally { done.Set(); } });
            done.Wait();
            if (failure != null) ExceptionDispatchInfo.Capture(failure).Throw();
        }
        /// <summary>Starts the program as Main does (LoadState, BuildForm, the form shown) and runs the body on the UI thread.</summary>
        public static void Ui(Action<Form> body) {
            OnUi(() => {
                Form form = null; var timer = new System.Windows.Forms.Timer { Interval = 50 };
                timer.Tick += (s, e) => Answer();
                try { Run("LoadState"); form = (Form)Run("BuildForm"); form.Show(); Application.DoEvents(); timer.Start(); body(form); }
                finally { timer.Dispose(); if (form != null) form.Dispose(); }
            });
        }
        static void Answer() {
            foreach (Form open in Application.OpenForms.Cast<Form>().ToList()) {
                if (open.GetType().Name == "MessageBoxForm") { shown.Add((string)Private(open, "msgbox_text")); open.Close(); }
                var dialog = open.GetType().GetField("owner", Any) == null ? null : Private(open, "owner") as FileDialog;
                if (dialog == null) continue;
                shown.Add("dialog " + dialog.FileName);
                if (SaveAs != null) ((ComboBox)Private(dialog, "fileNameComboBox")).Text = SaveAs;
                ((Button)Private(dialog, SaveAs != null ? "openSaveButton" : "cancelButton")).PerformClick();
            }
        }

        /// <summary>Clicks the button with this text and returns what the message boxes and dialogs showed meanwhile.</summary>
        public static List<string> Click(Form form, string text) {
            shown.Clear(); Find<Button>(form, text).PerformClick(); return new List<string>(shown);
        }
        /// <summary>Waits on the UI thread until a message box or dialog shows text containing this.</summary>
        public static List<string> Until(string text) { Wait(() => shown.Any(m => m.Contains(text))); return new List<string>(shown); }
        public static T Find<T>(Control parent, string text) where T : Control {
            foreach (Control c in parent.Controls) { if (c is T && c.Text == text) return (T)c; var inner = Find<T>(c, text); if (inner != null) return inner; }
            return null;
        }

        /// <summary>Signs in through the form as a user does, with the code that the stand-in prints.</summary>
        public static void Login(Form form, string email) {
            lock (serverLines) serverLines.Clear();
            Get<TextBox>("email").Text = email; Click(form, "发送验证码");
            Get<TextBox>("otp").Text = CodeFor(email); Click(form, "邮箱登录");
        }
        public static string CodeFor(string email) {
            string prefix = "e-mail code for " + email + ": ", line = null;
            Wait(() => { lock (serverLines) line = serverLines.LastOrDefault(l => l.StartsWith(prefix)); return line != null; });
            return line.Substring(prefix.Length);
        }
        /// <summary>What Generate does after its licence line: the batch request and LoadBatch, with a range of its own.</summary>
        public static Dictionary<string, object> Batch() {
            var result = (Dictionary<string, object>)Run("Call", "/v1/batches/generate", new { device = Get<string>("device"), requestId = Guid.NewGuid().ToString("D"), variablePrefix = "690" + (1000 + ++batches), mode = "sequential", startNumber = "00000" }, true);
            Run("LoadBatch", result); return result;
        }
        public static List<string> Codes() { return Get<List<string>>("codes"); }
        /// <summary>Runs the body with the program's server address pointed at a port where nothing listens.</summary>
        public static void Offline(Action body) {
            string api = Get<string>("Api"); Set("Api", "http://127.0.0.1:" + FreePort());
            try { body(); } finally { Set("Api", api); }
        }
    }
}
