/*
 * Checks the installer's HTTP helpers against a local server. InstallDeploymentStrategy.Load
 * queries the install-deployments endpoint with device and OS details. GetObjectOrDefault retries
 * and then falls back to a default, and ToQueryString percent-encodes pairs. Each test queues
 * answers on the server, makes its calls, then reads back the requests the server recorded.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using CloudDrive.Installer.Win.Models;
using CloudDrive.Installer.Win.Strategy;
using CloudDrive.Installer.Win.Util;
using Xunit;

namespace Program.Tests.CloudDriveInstallerWin
{
    public class InstallDeploymentStrategyTests : IDisposable
    {
        /// <summary>
        /// xUnit makes a new instance for each test, so each test gets its own server, which
        /// Dispose closes. In these tests, calls made after the queued answers are used up come
        /// back empty.
        /// </summary>
        private readonly LocalServer _server = new LocalServer(404);

        public void Dispose()
        {
            _server.Dispose();
        }

        [Fact]
        public async Task LoadGivesTheDeploymentOfTheAnswerAndNullWhenThereIsNone()
        {
            // The strategy builds its URL once per process, from the setting as it is then.
            Environment.SetEnvironmentVariable("CDWS_ENDPOINT", _server.Endpoint);
            _server.Answers.Enqueue((200, "{\"sourceUrl\": \"http://packages.example/setup.exe\", \"manifestUrl\": \"http://packages.example/setup.json\"}"));

            var found = await InstallDeploymentStrategy.Load();
            // Nothing is queued for this call, so Load gives a Deployment whose two URLs are null,
            // not a null Deployment.
            var missing = await InstallDeploymentStrategy.Load();

            Assert.Equal("http://packages.example/setup.exe", found.SourceUrl);
            Assert.Equal("http://packages.example/setup.json", found.ManifestUrl);
            Assert.Null(missing.SourceUrl);
            Assert.Null(missing.ManifestUrl);
            Assert.True(_server.Requests.TryDequeue(out var sent));
            Assert.Equal("/photoapp/v1/deployments/install", sent.Url.AbsolutePath);
            var query = System.Web.HttpUtility.ParseQueryString(sent.Url.Query);
            Assert.Equal(ClientInfo.GetDeviceSerialNumber(), query["dsn"]);
            Assert.Equal("WIN", query["osModel"]);
            // ToString(2) keeps only major and minor, e.g. 10.0 for version 10.0.19045.0.
            Assert.Equal(Environment.OSVersion.Version.ToString(2), query["osVersion"]);
            Assert.Equal(CloudDrive.Installer.Win.Configuration.Localization.AmazonRegion, query["customerRegion"]);
            Assert.NotEmpty(query["deviceTypeId"]);
        }

        [Fact]
        public async Task GetObjectOrDefaultTriesAgainUpToItsCountThenGivesTheDefault()
        {
            // Trace: the first call, with a count of 2, gets 500, then 200 with an empty body
            // (also a failed try), then the struct. That is 3 requests, so the count is retries
            // after the first try. The second call, with a count of 1, finds the queue empty,
            // tries twice and gives null, making 5 requests in all.
            _server.Answers.Enqueue((500, ""));
            _server.Answers.Enqueue((200, ""));
            _server.Answers.Enqueue((200, "{\"sourceUrl\": \"third\"}"));

            var third = await HttpHelper.GetObjectOrDefault<Deployment>(_server.Endpoint + "/d", 2u);
            var none = await HttpHelper.GetObjectOrDefault<Deployment>(_server.Endpoint + "/d", 1u);

            Assert.Equal("third", third.SourceUrl);
            Assert.Null(none);
            Assert.Equal(5, _server.Requests.Count);
        }

        [Fact]
        public void ToQueryStringEncodesItsValues()
        {
            // Spaces become %20 rather than +, é becomes its two UTF-8 bytes %C3%A9, and pairs are
            // joined with & in the dictionary's order.
            var query = HttpHelper.ToQueryString(new Dictionary<string, string> { { "a b", "x&y=z/é" }, { "n", "1" } });

            Assert.Equal("a%20b=x%26y%3Dz%2F%C3%A9&n=1", query);
        }
    }
}
