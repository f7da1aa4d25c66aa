using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using CloudDrive.Installer.Win.Models;
using CloudDrive.Installer.Win.Strategy;
using CloudDrive.Installer.Win.Util;
using Xunit;

namespace Program.Tests.CloudDriveInstallerWin
{
    public class InstallDeploymentStrategyTests : IDisposable
    {
        private readonly HttpListener _listener = new HttpListener();
        private readonly ConcurrentQueue<(int Status, string Body)> _answers = new ConcurrentQueue<(int, string)>();
        private readonly ConcurrentQueue<Uri> _requests = new ConcurrentQueue<Uri>();
        private readonly string _endpoint;

        public InstallDeploymentStrategyTests()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            _endpoint = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}";
            probe.Stop();
            _listener.Prefixes.Add(_endpoint + "/");
            _listener.Start();
            Task.Run(Serve);
        }

        public void Dispose()
        {
            _listener.Close();
        }

        /// <summary>
        /// Answers each request with the next queued answer, 404 when none is left.
        /// </summary>
        private async Task Serve()
        {
            while (_listener.IsListening)
            {
                var context = await _listener.GetContextAsync();
                _requests.Enqueue(context.Request.Url);
                var (status, body) = _answers.TryDequeue(out var answer) ? answer : (404, "");
                context.Response.StatusCode = status;
                var bytes = Encoding.UTF8.GetBytes(body);
                await context.Response.OutputStream.WriteAsync(bytes);
                context.Response.Close();
            }
        }

        [Fact]
        public async Task LoadGivesTheDeploymentOfTheAnswerAndNullWhenThereIsNone()
        {
            // The strategy builds its URL once per process, from the setting as it is then.
            Environment.SetEnvironmentVariable("CDWS_ENDPOINT", _endpoint);
            _answers.Enqueue((200, "{\"sourceUrl\": \"http://packages.example/setup.exe\", \"manifestUrl\": \"http://packages.example/setup.json\"}"));

            var found = await InstallDeploymentStrategy.Load();
            var missing = await InstallDeploymentStrategy.Load();

            Assert.Equal("http://packages.example/setup.exe", found.SourceUrl);
            Assert.Equal("http://packages.example/setup.json", found.ManifestUrl);
            Assert.Null(missing.SourceUrl);
            Assert.Null(missing.ManifestUrl);
            Assert.True(_requests.TryDequeue(out var request));
            Assert.Equal("/photoapp/v1/deployments/install", request.AbsolutePath);
            var query = System.Web.HttpUtility.ParseQueryString(request.Query);
            Assert.Equal(ClientInfo.GetDeviceSerialNumber(), query["dsn"]);
            Assert.Equal("WIN", query["osModel"]);
            Assert.Equal(Environment.OSVersion.Version.ToString(2), query["osVersion"]);
            Assert.Equal(CloudDrive.Installer.Win.Configuration.Localization.AmazonRegion, query["customerRegion"]);
            Assert.NotEmpty(query["deviceTypeId"]);
        }

        [Fact]
        public async Task GetObjectOrDefaultTriesAgainUpToItsCountThenGivesTheDefault()
        {
            _answers.Enqueue((500, ""));
            _answers.Enqueue((200, ""));
            _answers.Enqueue((200, "{\"sourceUrl\": \"third\"}"));

            var third = await HttpHelper.GetObjectOrDefault<Deployment>(_endpoint + "/d", 2u);
            var none = await HttpHelper.GetObjectOrDefault<Deployment>(_endpoint + "/d", 1u);

            Assert.Equal("third", third.SourceUrl);
            Assert.Null(none);
            Assert.Equal(5, _requests.Count);
        }

        [Fact]
        public void ToQueryStringEncodesItsValues()
        {
            var query = HttpHelper.ToQueryString(new Dictionary<string, string> { { "a b", "x&y=z/é" }, { "n", "1" } });

            Assert.Equal("a%20b=x%26y%3Dz%2F%C3%A9&n=1", query);
        }
    }
}
