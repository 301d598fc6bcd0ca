/*
 * Starts the site host as a separate mono process and drives it over HTTP for end-to-end tests.
 * The constructor copies the build output to a temp folder, picks a port, waits for the host's
 * first output line and posts prepare. Only after that are Send, Get, Post, RunToEnd and Wait
 * usable, all sharing one HttpClient and the Base URL. Dispose kills the process and deletes the
 * copy.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Ixrovik.Benchmark.Tests
{
    /// <summary>The start as the README runs it: the site program, from its own copy of the built site folder, on a free port with a fresh database.</summary>
    public sealed class HostFixture : IDisposable
    {
        public const string PricedModel = "4a9d6b1c-1111-4c3e-9a55-000000000001";
        public const string UnpricedModel = "4a9d6b1c-1111-4c3e-9a55-000000000002";
        private readonly Process process;
        private readonly string folder;
        private readonly HttpClient http = new HttpClient { Timeout = TimeSpan.FromSeconds(60) };

        public HostFixture()
        {
            // Goes four levels up from the test output folder, then back down into the host's
            // build output for the same configuration, which is named by the parent of the test
            // output folder. For /repo/tests/bin/Debug/net48/ this gives
            // /repo/stubs/Host/bin/Debug/net48.
            var built = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", "..", "stubs", "Host", "bin", new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory.TrimEnd('/')).Parent.Name, "net48"));
            folder = Path.Combine(Path.GetTempPath(), "ixrovik-site-" + Guid.NewGuid().ToString("N"));
            // Directories are created first so that every File.Copy below has its target folder;
            // Substring keeps the relative part together with its leading separator.
            foreach (var directory in Directory.GetDirectories(built, "*", SearchOption.AllDirectories)) Directory.CreateDirectory(folder + directory.Substring(built.Length));
            // Files under App_Data are not copied, so the host starts without the build's data
            // files.
            foreach (var file in Directory.GetFiles(built, "*", SearchOption.AllDirectories).Where(f => !f.StartsWith(Path.Combine(built, "App_Data")))) File.Copy(file, folder + file.Substring(built.Length));
            // Binding to port 0 lets the system choose a free loopback port; the listener is
            // stopped at once so the host can take that port.
            var listener = new TcpListener(IPAddress.Loopback, 0); listener.Start(); var port = ((IPEndPoint)listener.LocalEndpoint).Port; listener.Stop();
            Base = "http://127.0.0.1:" + port + "/ixrovik/benchmark/";
            process = Process.Start(new ProcessStartInfo("mono", "Stubs.Host.exe --port " + port) { WorkingDirectory = folder, UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true });
            // Standard error is read and discarded in the background so the host cannot block on a
            // full error pipe.
            process.ErrorDataReceived += (s, e) => { }; process.BeginErrorReadLine();
            // Blocks until the host writes its first line; null means standard output closed
            // before any line arrived.
            var line = process.StandardOutput.ReadLine();
            if (line == null || !line.StartsWith("Listening")) throw new InvalidOperationException("The site did not start: " + line);
            Post("prepare", "{}").Wait();
        }

        public string Base { get; }

        public async Task<(HttpStatusCode Status, JToken Body)> Send(HttpMethod method, string action, string json = null, string user = @"sitecore\admin")
        {
            var request = new HttpRequestMessage(method, Base + action);
            // A null user sends no Authorization header; any other user is sent as Basic
            // credentials with the fixed password x.
            if (user != null) request.Headers.Authorization = new AuthenticationHeaderValue("Basic", Convert.ToBase64String(Encoding.UTF8.GetBytes(user + ":x")));
            if (json != null) request.Content = new StringContent(json, Encoding.UTF8, "application/json");
            var response = await http.SendAsync(request);
            var text = await response.Content.ReadAsStringAsync();
            // Only bodies that start with { or [ are parsed as JSON; anything else, including an
            // empty body, comes back as a string JValue.
            return (response.StatusCode, text.StartsWith("{") || text.StartsWith("[") ? JToken.Parse(text) : new JValue(text));
        }
        public Task<(HttpStatusCode Status, JToken Body)> Get(string action, string user = @"sitecore\admin") => Send(HttpMethod.Get, action, null, user);
        public Task<(HttpStatusCode Status, JToken Body)> Post(string action, string json, string user = @"sitecore\admin") => Send(HttpMethod.Post, action, json, user);

        /// <summary>Starts a run and waits, bounded, until it reaches a final status.</summary>
        public async Task<JObject> RunToEnd(string model = PricedModel)
        {
            // The start request must answer 202 Accepted, and the first id in RunIds is then
            // polled until it finishes.
            var started = await Post("start", "{\"ModelItemId\":\"" + model + "\",\"AllowUnknownCost\":true}");
            Assert.Equal(HttpStatusCode.Accepted, started.Status);
            return await Wait((string)started.Body["RunIds"][0]);
        }

        public async Task<JObject> Wait(string id)
        {
            // Polls up to 300 times with a 200 ms pause between tries, about 60 seconds plus
            // request time. It returns the whole run document once Run.Status is neither Queued
            // nor Running.
            for (var i = 0; i < 300; i++)
            {
                var run = (JObject)(await Get("run?runId=" + id)).Body;
                var status = (string)run["Run"]["Status"];
                if (status != "Queued" && status != "Running") return run;
                await Task.Delay(200);
            }
            throw new TimeoutException("Run " + id + " did not finish.");
        }

        /// <summary>
        /// Kill throws InvalidOperationException when the host has already exited; that exception
        /// is swallowed so the client is still disposed and the copy still deleted.
        /// </summary>
        public void Dispose() { try { process.Kill(); process.WaitForExit(); } catch (InvalidOperationException) { } process.Dispose(); http.Dispose(); Directory.Delete(folder, true); }
    }

    [CollectionDefinition("host")]
    public sealed class HostCollection : ICollectionFixture<HostFixture> { }
}
