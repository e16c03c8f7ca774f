/*
 * Checks the bundled engine files against a hash list embedded in the assembly. It then launches
 * the engine as a child process and exchanges newline-delimited JSON with it over redirected
 * standard input and output. Start must run before Ask, and Ask holds a lock while it sends one
 * request and blocks for exactly one reply line.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace Ixterel.App
{
    /// <summary>请求/答复桥接：把 PDF 工序交由 SELRIZO-Engine.exe 处理。
    /// 引擎是固定程序（冻结版，或经校验的源码版）。本层只做动作与文件的进出。
    /// </summary>
    internal partial class Bridge : IDisposable
    {
        public static string Home = AppDomain.CurrentDomain.BaseDirectory;
        /// <summary>
        /// Installed layouts keep resources in an _internal folder beside the executable; otherwise
        /// they come from an Engine folder one level up, which Start treats as a development build.
        /// </summary>
        public static string Resources = Directory.Exists(Path.Combine(Home, "_internal")) ? Path.Combine(Home, "_internal") : Path.GetFullPath(Path.Combine(Home, "..", "Engine"));

        // Integrity.txt 列出固定程序和随附文件的哈希，依次校验；并在本进程内只校验一次。
        static readonly Lazy<bool> verified = new Lazy<bool>(VerifyEngine);
        static bool VerifyEngine()
        {
            using (Stream sums = typeof(Bridge).Assembly.GetManifestResourceStream("Integrity.txt"))
            using (StreamReader lines = new StreamReader(sums))
            using (SHA256 hasher = SHA256.Create())
            {
                string line;
                int matched = 0;
                while ((line = lines.ReadLine()) != null)
                {
                    // Each line holds 64 hex digits of SHA-256, one separator character, then the
                    // path relative to Home from index 65 on; a shorter line makes Substring
                    // throw.
                    string path = Path.Combine(Home, line.Substring(65));
                    using (FileStream stream = File.OpenRead(path))
                    {
                        string h = BitConverter.ToString(hasher.ComputeHash(stream)).Replace("-", "");
                        if (!string.Equals(h, line.Substring(0, 64), StringComparison.OrdinalIgnoreCase)) return false;
                    }
                    matched++;
                }
                // An empty list counts as failure. A missing file throws from OpenRead instead,
                // and Lazy caches that exception for later Start calls.
                return matched > 0;
            }
        }

        readonly JavaScriptSerializer json = new JavaScriptSerializer { MaxJsonLength = 80000000 };
        readonly Process process = new Process();
        readonly object gate = new object();   // 一次只容许一个工作项

        public void Start(bool background = false)
        {
            if (!verified.Value) throw new InvalidDataException("Programmdateien wurden verändert. Bitte installieren Sie SELRIZO erneut.");

            // 固定程序：冻结版直接是 SELRIZO-Engine.exe；源码版改用构建环境中的 Python。
            string exe = Path.Combine(Home, "SELRIZO-Engine.exe");
            var info = new ProcessStartInfo
            {
                UseShellExecute = false, CreateNoWindow = true,
                RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true,
                StandardOutputEncoding = new UTF8Encoding(false), WorkingDirectory = Home
            };
            if (File.Exists(exe))
            {
                info.FileName = exe;
            }
            else
            {
                // 已安装版本缺少引擎时报错；仅开发构建改用 worker.py。
                if (Directory.Exists(Path.Combine(Home, "_internal"))) throw new FileNotFoundException("SELRIZO-Engine.exe fehlt.");
                // This is the development path, using Python from a build virtual environment two
                // levels above Home. The flags -B, -E and -s disable bytecode writing,
                // environment-variable overrides and user site-packages.
                info.FileName = Path.GetFullPath(Path.Combine(Home, "..", "..", ".buildvenv", "Scripts", "python.exe"));
                info.Arguments = "-B -E -s \"" + Path.Combine(Resources, "worker.py") + "\"";
            }
            process.StartInfo = info;
            process.Start();
            // 进度向 stderr 持续写出；须边读边排空，否则管道写满将使引擎停滞。
            process.BeginErrorReadLine();
            if (!background) shared = this;
            if (background) { try { process.PriorityClass = ProcessPriorityClass.BelowNormal; } catch (Win32Exception) { } }
        }

        /// <summary>发出一条请求，等到一条答复。</summary>
        public Dictionary<string, object> Ask(string cmd, object args)
        {
            lock (gate)
            {
                // For example, Ask("open", null) writes {"cmd":"open","data":{}} followed by a
                // newline, which ends the request line.
                byte[] req = Encoding.UTF8.GetBytes(json.Serialize(new Dictionary<string, object> { { "cmd", cmd }, { "data", args ?? new Dictionary<string, object>() } }) + "\n");
                Stream sin = process.StandardInput.BaseStream;
                sin.Write(req, 0, req.Length);
                sin.Flush();
                // 发送完毕即抹除本副本。
                Array.Clear(req, 0, req.Length);
                string line = process.StandardOutput.ReadLine();       // 逐次发送，无截断风险
                if (line == null) throw new IOException("Die Verarbeitung wurde beendet. Bitte starten Sie SELRIZO erneut.");
                var res = json.DeserializeObject(line) as Dictionary<string, object>;
                if (res == null) throw new IOException("Ungültige Rückmeldung.");
                // A reply with an error key becomes an InvalidOperationException carrying that
                // field's text, so callers only receive replies without one.
                if (res.ContainsKey("error")) throw new InvalidOperationException(res.S("error"));
                return res;
            }
        }

        /// <summary>Stores a setting, such as the theme, through the engine's settings command.</summary>
        public Task<Dictionary<string, object>> Save(object args) { return Task.Run(() => Ask("settings", args)); }

        public void Dispose()
        {
            // Closing standard input ends the request stream, and the engine gets 600 ms to exit
            // before it is killed. InvalidOperationException (as when Start never ran) and pipe
            // IOException are ignored, so the handle is still released.
            try { process.StandardInput.Close(); if (!process.WaitForExit(600)) process.Kill(); }
            catch (InvalidOperationException) { }
            catch (IOException) { }
            process.Dispose();
        }
    }
}
