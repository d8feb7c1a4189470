/*
 * Runs ping or traceroute against a chosen address and streams the tool's output into a modeless
 * results window; it can also open a web page about who holds an address. Show builds the start
 * settings with CreateStartInfo and takes one of two shared slots. It then runs Run on a pool
 * thread while the UI thread polls a shared OutputBuffer every 250 ms. Run feeds stdout and stderr
 * lines into that buffer and ends the tool through Stop on cancellation or time limit. Show's
 * finally block cancels, awaits the work and releases the slot.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using ArcShared.Forms;

namespace ArcServer.ArcForms
{
    static class SessionNetworkDiagnostics
    {
        [DllImport("kernel32.dll")] static extern uint GetOEMCP();
        internal static ProcessStartInfo CreateStartInfo(string address, NetworkDiagnosticKind kind)
        {
            // Text that is not an IPv4 or IPv6 address throws ArgumentException, which Show
            // catches and returns from without any message.
            IPAddress ip; if (!IPAddress.TryParse(address, out ip)) throw new ArgumentException("Select an IPv4 or IPv6 address.");
            if (ip.IsIPv4MappedToIPv6) ip = ip.MapToIPv4();
            if (kind != NetworkDiagnosticKind.Ping && kind != NetworkDiagnosticKind.TraceAddresses && kind != NetworkDiagnosticKind.TraceNames) throw new ArgumentOutOfRangeException("kind");
            bool ping = kind == NetworkDiagnosticKind.Ping;
            string family = ip.AddressFamily == AddressFamily.InterNetwork ? "-4 " : "-6 ";
            string args = family + (ping ? "-n 4 -w 1000 " : ((kind == NetworkDiagnosticKind.TraceAddresses ? "-d " : "") + "-h 30 -w 1000 ")) + ip;
            // Off Windows the system ping and traceroute take the same limits in their own flags
            // and write in the default encoding.
            bool windows = Environment.OSVersion.Platform == PlatformID.Win32NT;
            // Replaces the Windows arguments completely: -c counts probes, -W and -w are seconds,
            // -n skips name lookup and -m caps hops at 30.
            if (!windows) args = family + (ping ? "-c 4 -W 1 " : ((kind == NetworkDiagnosticKind.TraceAddresses ? "-n " : "") + "-m 30 -w 1 ")) + ip;
            Encoding console = windows ? Encoding.GetEncoding((int)GetOEMCP()) : Encoding.Default;
            // Shell execution is off because redirecting standard output and error requires it,
            // and Run reads both streams line by line.
            return new ProcessStartInfo
            {
                FileName = windows ? Path.Combine(Environment.SystemDirectory, ping ? "ping.exe" : "tracert.exe") : (ping ? "ping" : "traceroute"),
                Arguments = args,
                UseShellExecute = false,
                CreateNoWindow = true,
                WindowStyle = ProcessWindowStyle.Hidden,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                StandardOutputEncoding = console,
                StandardErrorEncoding = console
            };
        }
        // Concurrent output/error callbacks share this buffer with the run/stop path and
        // WinForms polling. Mutate the StringBuilder and its flag only inside this lock.
        sealed class OutputBuffer
        {
            /// <summary>
            /// The cap counts characters in the StringBuilder, so a run keeps at most 65,536
            /// characters.
            /// </summary>
            const int Limit = 64 * 1024;
            readonly StringBuilder text = new StringBuilder();
            readonly object gate = new object();
            bool truncated;

            internal void Append(string line)
            {
                // A null line is how Process reports the end of a stream, so it adds nothing.
                if (line == null) return;
                lock (gate)
                {
                    string chunk = line + Environment.NewLine;
                    int remaining = Limit - text.Length;
                    // With 10 characters left and a 30-character chunk, 10 are kept and truncated
                    // is set. Once full, remaining is 0 and nothing more is appended. A chunk that
                    // exactly fills the space does not set the flag.
                    if (remaining > 0) text.Append(chunk, 0, Math.Min(chunk.Length, remaining));
                    if (chunk.Length > remaining) truncated = true;
                }
            }

            internal string Snapshot()
            {
                // Takes the lock so the polling UI never reads a line that is only half appended.
                lock (gate) return text.ToString() + (truncated ? Environment.NewLine + "[Output limited to 64 KiB.]" : "");
            }
        }
        /// <summary>
        /// Reports every outcome as a status string instead of throwing, while tool output goes
        /// into the buffer.
        /// </summary>
        static string Run(ProcessStartInfo start, int limitSeconds, OutputBuffer output, CancellationToken cancel)
        {
            using (var process = new Process { StartInfo = start })
            {
                bool started = false;
                try
                {
                    if (cancel.IsCancellationRequested) return "Cancelled before starting.";
                    // Handlers are attached before Start and BeginOutputReadLine so no early line
                    // is missed.
                    process.OutputDataReceived += (sender, e) => output.Append(e.Data);
                    process.ErrorDataReceived += (sender, e) => output.Append(e.Data);
                    started = process.Start();
                    if (!started) return "Diagnostic tool could not start.";
                    // The clock starts after launch, so the limit counts only the tool's running
                    // time.
                    var elapsed = Stopwatch.StartNew();
                    process.BeginOutputReadLine(); process.BeginErrorReadLine();
                    // Waiting in 200 ms steps lets cancellation or the limit be noticed within
                    // about that interval.
                    while (!process.WaitForExit(200))
                    {
                        if (cancel.IsCancellationRequested || elapsed.Elapsed.TotalSeconds >= limitSeconds)
                        {
                            // The reason is fixed before Stop, because cancellation can arrive
                            // while Stop waits.
                            string stopped = cancel.IsCancellationRequested ? "Cancelled" : "Time limit reached (" + limitSeconds + " seconds)";
                            Stop(process, output);
                            return stopped + ". Partial output is retained.";
                        }
                    }
                    // The parameterless wait also lets the asynchronous output handlers finish, so
                    // the final lines reach the buffer before the exit code is reported.
                    process.WaitForExit();
                    return "Tool finished; exit code " + process.ExitCode + ".";
                }
                catch (Exception) { return "Diagnostic tool failed to start or run. Check Windows tool availability and account permissions."; }
                finally { if (started) Stop(process, output); }
            }
        }
        /// <summary>
        /// Kills the tool if it is still running, then waits for its exit with no timeout. That
        /// wait holds Run's thread, and with it Show's slot, until the process ends.
        /// InvalidOperationException is ignored when no process is associated.
        /// </summary>
        static void Stop(Process process, OutputBuffer output)
        {
            try
            {
                if (!process.HasExited)
                {
                    try { process.Kill(); }
                    catch (System.ComponentModel.Win32Exception)
                    {
                        // Elevated tools can refuse a non-elevated Kill. Keep the preallocated
                        // slot until the owned process exits naturally rather than launching
                        // another unobservable elevated tool.
                        output.Append("[Unable to terminate this diagnostic. Waiting for the owned tool to exit; no additional slot is released yet.]");
                    }
                }
                process.WaitForExit();
            }
            catch (InvalidOperationException) { }
        }
        /// <summary>
        /// At most two diagnostics run at once across all windows. Wait(0) below never blocks the
        /// UI thread.
        /// </summary>
        static readonly SemaphoreSlim slots = new SemaphoreSlim(2, 2);
        /// <summary>
        /// Returns to the caller at its first await, after the window is shown. Its own catch
        /// handles failures, because an async void method cannot pass exceptions back.
        /// </summary>
        internal static async void Show(Form owner, string address, NetworkDiagnosticKind kind)
        {
            ProcessStartInfo start;
            try { start = CreateStartInfo(address, kind); }
            catch (ArgumentException) { return; }
            // Each successful Wait is matched by exactly one Release in the finally block.
            if (!slots.Wait(0)) { MessageBox.Show(owner, "Two network diagnostics are still running. Try again shortly.", "Network diagnostics"); return; }
            // The finished flag stops the Cancel button and window close from cancelling a
            // completed run. work stays null until the task exists, so finally knows whether to
            // await it.
            var cancel = new CancellationTokenSource(); bool finished = false; Task<string> work = null;
            try
            {
                string title = kind == NetworkDiagnosticKind.Ping ? "Ping" : (kind == NetworkDiagnosticKind.TraceAddresses ? "Traceroute - IP addresses only" : "Traceroute - resolve hop names");
                // Ping gets 20 seconds in total and traceroute 120; the header reports the same
                // figures.
                int limit = kind == NetworkDiagnosticKind.Ping ? 20 : 120;
                var result = new Form { Text = title + " - " + address, StartPosition = FormStartPosition.CenterParent, Size = new System.Drawing.Size(780, 540), MinimumSize = new System.Drawing.Size(450, 300), ShowInTaskbar = false };
                var box = new TextBox { Dock = DockStyle.Fill, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Both, WordWrap = false };
                var bottom = new FlowLayoutPanel { Dock = DockStyle.Bottom, AutoSize = true, Padding = new Padding(6) };
                var copy = new Button { Text = "Copy results", AutoSize = true };
                var stop = new Button { Text = "Cancel", AutoSize = true };
                // Clipboard.SetText throws ExternalException when another program holds the
                // clipboard; the user is asked to retry.
                copy.Click += (a, b) => { if (box.Text.Length == 0) return; try { Clipboard.SetText(box.Text); } catch (System.Runtime.InteropServices.ExternalException) { MessageBox.Show(result, "Clipboard is busy; try again.", title); } };
                stop.Click += (a, b) => { if (!finished) { cancel.Cancel(); stop.Enabled = false; } };
                // Closing the window cancels the run, so the tool is stopped and the slot is freed
                // without waiting for the limit.
                result.FormClosed += (a, b) => { if (!finished) cancel.Cancel(); };
                bottom.Controls.Add(copy); bottom.Controls.Add(stop); result.Controls.Add(box); result.Controls.Add(bottom);
                DesktopTypography.Apply(result);
                var started = DateTimeOffset.Now; var elapsed = Stopwatch.StartNew();
                // The header is rebuilt in front of every refresh, so it stays at the top of the
                // text box.
                string header = title + Environment.NewLine + "Observed IP: " + address + Environment.NewLine + "Run from server: " + Environment.MachineName + Environment.NewLine + "Started: " + started.ToString("yyyy-MM-dd HH:mm:ss zzz") + Environment.NewLine +
                    "Limits: " + (kind == NetworkDiagnosticKind.Ping ? "4 probes" : "30 hops") + "; 1 second per reply; " + limit + " seconds total." + Environment.NewLine +
                    "No reply can mean ICMP is filtered; tool completion alone does not establish reachability." + Environment.NewLine + Environment.NewLine;
                box.Text = header + "Starting...";
                result.Show(owner);
                OutputBuffer output = new OutputBuffer();
                // Run's blocking wait loop goes on a pool thread so the UI stays responsive.
                work = Task.Run(() => Run(start, limit, output, cancel.Token));
                // The await resumes on the UI thread, so updating the box here is allowed. The
                // IsDisposed check covers a window the user has already closed.
                while (!work.IsCompleted) { await Task.WhenAny(work, Task.Delay(250)); if (!result.IsDisposed) box.Text = header + output.Snapshot(); }
                string complete = await work; finished = true;
                // The final text adds the status, completion time and elapsed seconds, for example
                // "Elapsed: 12.3 seconds".
                if (!result.IsDisposed) { stop.Enabled = false; box.Text = header + output.Snapshot() + Environment.NewLine + complete + Environment.NewLine + "Completed: " + DateTimeOffset.Now.ToString("yyyy-MM-dd HH:mm:ss zzz") + Environment.NewLine + "Elapsed: " + elapsed.Elapsed.TotalSeconds.ToString("F1") + " seconds"; }
            }
            catch (Exception)
            {
                // Stops the tool before the error message blocks the UI.
                cancel.Cancel();
                if (!owner.IsDisposed) MessageBox.Show(owner, "Network diagnostic could not be displayed or completed.", "Network diagnostics");
            }
            finally
            {
                cancel.Cancel();
                // Awaiting the work makes sure Run and Stop have finished before the slot is
                // released; its exceptions are ignored.
                if (work != null) { try { await work; } catch (Exception) { } }
                finished = true;
                cancel.Dispose(); slots.Release();
            }
        }
        internal static void ShowOwnership(Form owner, string address)
        {
            // Text that is not an address is ignored without any message.
            IPAddress ip; if (!IPAddress.TryParse(address, out ip)) return;
            if (ip.IsIPv4MappedToIPv6) ip = ip.MapToIPv4();
            // Clearing the scope ID removes a "%n" suffix, which would mean nothing to the lookup
            // page.
            if (ip.AddressFamily == AddressFamily.InterNetworkV6) ip.ScopeId = 0;
            // Shell execution opens the escaped lookup address in the default browser.
            try { Process.Start(new ProcessStartInfo("https://stat.ripe.net/resource/" + Uri.EscapeDataString(ip.ToString())) { UseShellExecute = true }); }
            catch (Exception) { MessageBox.Show(owner, "The IP ownership page could not be opened. Check the default browser configuration.", "IP ownership lookup"); }
        }
    }
}
