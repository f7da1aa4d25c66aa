/*
 * Sends one serialized metric batch by HTTP POST and turns the outcome into an UploadResult for
 * the transmission manager. Transmit first checks the batch and the network. It then builds the
 * URL by filling the {deviceType} and {region} placeholders of the configured endpoint, lets
 * AddHeaders set the content and headers, and maps the response status in HandleResponse.
 * Exceptions become UnexpectedError results, except a cancellation requested through the caller's
 * token, which is rethrown. One HttpClient is kept and replaced only when the configured read
 * timeout changes.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;
using CyneDex.Api;
using CyneDex.Configuration;
using CyneDex.Kpi;
using CyneDex.Utils;

namespace CyneDex.Transport
{
    internal class MetricsTransporter : IMetricsTransporter
    {
        private const string OauthTokenHeader = "x-amz-access-token";
        private const string DeviceTypeHeader = "x-amz-device-type";

        private readonly HttpMessageHandler _httpMessageHandler;
        private readonly IMetricsConfigurationHelper _metricsConfigurationHelper;
        private readonly ICustomDeviceUtil _customDeviceUtil;
        private readonly IServiceKpiReporter _serviceKpiReporter;
        private readonly INetworkAvailability _networkAvailability;

        /// <summary>
        /// Created lazily by GetHttpClient and reused across uploads.
        /// </summary>
        private HttpClient _httpClient;

        public MetricsTransporter(HttpMessageHandler httpMessageHandler, IMetricsConfigurationHelper metricsConfigurationHelper,
            ICustomDeviceUtil customDeviceUtil, IServiceKpiReporter serviceKpiReporter, INetworkAvailability networkAvailability)
        {
            _httpMessageHandler = httpMessageHandler;
            _metricsConfigurationHelper = metricsConfigurationHelper;
            _customDeviceUtil = customDeviceUtil;
            _serviceKpiReporter = serviceKpiReporter;
            _networkAvailability = networkAvailability;
        }

        private HttpClient GetHttpClient()
        {
            var uploadReadTimeout = _metricsConfigurationHelper.UploadConfiguration.ReadTimeoutMillis;
            var timeoutMillis = TimeSpan.FromMilliseconds(uploadReadTimeout);
            // Configuration is read on every upload, so a new ReadTimeoutMillis takes effect by
            // building a fresh client around the same handler.
            if (_httpClient == null || _httpClient.Timeout != timeoutMillis)
            {
                _httpClient = new HttpClient(_httpMessageHandler);
                _httpClient.Timeout = timeoutMillis;
            }

            return _httpClient;
        }

        public async Task<UploadResult> Transmit(SerializedBatch batch, CancellationToken token = default)
        {
            // A null batch, null content and empty content are all rejected here. These early
            // returns come before the try, so they are not counted as BatchUploaded.
            if ((batch?.BatchContent?.Length ?? 0) == 0)
            {
                CyneDex.Log.Error("Transmitted metric batch is invalid.");
                return new UploadResult(UploadStatus.UnexpectedError, "Invalid Batch");
            }

            // NoConnection makes the manager put the batch back and stop draining its queue.
            if (!_networkAvailability.GetIsNetworkAvailable())
            {
                CyneDex.Log.Debug("Abort transmission due to no usable connection.");
                return new UploadResult(UploadStatus.NoConnection, "No Connection");
            }

            try
            {
                var hashedDeviceType = _customDeviceUtil.HashedDeviceType;
                CyneDex.Log.Information("Hashed device type: {hashedDeviceType}", hashedDeviceType);

                // Every occurrence of each placeholder is replaced, and an endpoint without them
                // is used unchanged.
                var url = _metricsConfigurationHelper.UploadConfiguration.UrlEndpoint
                    .Replace("{deviceType}", hashedDeviceType)
                    .Replace("{region}", batch.Region);
                CyneDex.Log.Information("Minerva upload URL: {url}", url);
                CyneDex.Log.Information("Device type: {deviceType}", _customDeviceUtil.DeviceType);

                // The string constructor parses the URL, so a malformed endpoint surfaces as the
                // UriFormatException handled below.
                using (var request = new HttpRequestMessage(HttpMethod.Post, url))
                {
                    AddHeaders(batch, request);
                    using (var responseMessage = await GetHttpClient().SendAsync(request, token).ConfigureAwait(false))
                    {
                        return await HandleResponse(responseMessage).ConfigureAwait(false);
                    }
                }
            }
            catch (OperationCanceledException) when (token.IsCancellationRequested)
            {
                CyneDex.Log.Information("Metric transmission cancelled.");
                // The caller's cancellation is rethrown so that the manager's transmit methods can
                // stop the upload pass; a read timeout is an error result like any other.
                throw;
            }
            catch (UriFormatException e)
            {
                CyneDex.Log.Warning(e, "UriFormatException thrown when creating endpoint URL");
                return new UploadResult(UploadStatus.UnexpectedError, "Invalid endpoint URL");
            }
            catch (IOException e)
            {
                CyneDex.Log.Warning(e, "IOException thrown when uploading metrics");
                return new UploadResult(UploadStatus.UnexpectedError, "IOException");
            }
            catch (Exception e)
            {
                // A timeout of the HttpClient also lands here, because its cancellation exception
                // does not pass the token filter above.
                CyneDex.Log.Warning(e, "Exception thrown when uploading metrics");
                return new UploadResult(UploadStatus.UnexpectedError, "Unknown exception");
            }
            finally
            {
                // Counted for every attempt that reached the try, including failures and
                // cancellation.
                _serviceKpiReporter.Report(KpiMetric.BatchUploaded);
            }
        }

        private void AddHeaders(SerializedBatch batch, HttpRequestMessage request)
        {
            // The same configured media type is used for the body's Content-Type and for Accept.
            var mediaTypeHeader = new MediaTypeWithQualityHeaderValue(_metricsConfigurationHelper.UploadConfiguration.IonFormat);
            request.Content = new ByteArrayContent(batch.BatchContent);
            request.Content.Headers.ContentType = mediaTypeHeader;
            request.Headers.Accept.Add(mediaTypeHeader);
            request.Headers.Add(DeviceTypeHeader, _customDeviceUtil.DeviceType);
            // If no token can be obtained, the request is sent without the token header rather
            // than the upload failing.
            var oauthToken = GetOauthToken();
            if (oauthToken != null && !string.IsNullOrEmpty(oauthToken))
            {
                CyneDex.Log.Information("Add OAuth token to request");
                request.Headers.Add(OauthTokenHeader, oauthToken);
            }
        }

        private static async Task<UploadResult> HandleResponse(HttpResponseMessage responseMessage)
        {
            var statusCode = responseMessage.StatusCode;
            var reasonPhrase = responseMessage.ReasonPhrase;

            // Only 200 counts as success, and only then is the body read as the payload that
            // CreateRetryableBatch inspects. Other 2xx codes, such as 204, fall through to
            // UnexpectedError.
            if (statusCode == HttpStatusCode.OK)
            {
                CyneDex.Log.Information("Successfully uploaded metrics; code: {statusCode}, message: {message}",
                    statusCode, reasonPhrase);
                var payload = await responseMessage.Content.ReadAsByteArrayAsync().ConfigureAwait(false);
                return new UploadResult(UploadStatus.Success, reasonPhrase, payload);
            }

            // Status ranges decide how the manager reacts: 503 gives ServerError, which is retried
            // and stops the queue, while 404 gives ClientError, which discards the batch.
            if ((int)statusCode >= 500)
            {
                CyneDex.Log.Warning(
                    "Server error when uploading metrics; code: {statusCode}, message: {message}",
                    statusCode, reasonPhrase);
                return new UploadResult(UploadStatus.ServerError, reasonPhrase);
            }

            if ((int)statusCode >= 400)
            {
                CyneDex.Log.Error(
                    "Client error when uploading metrics; code: {statusCode}, message: {message}", statusCode,
                    reasonPhrase);
                return new UploadResult(UploadStatus.ClientError, reasonPhrase);
            }

            // Possibly 3xx which won't be handled and retried
            CyneDex.Log.Warning(
                "Unexpected response code when uploading metrics; code: {statusCode}, message: {message}",
                statusCode, reasonPhrase);
            return new UploadResult(UploadStatus.UnexpectedError, reasonPhrase);
        }

        private string GetOauthToken()
        {
            try
            {
                // Any exception from the provider becomes null, which AddHeaders treats as no
                // token.
                var token = _customDeviceUtil.OAuthProvider.GetAccessToken();
                CyneDex.Log.Information("Got OAuth token");
                return token;
            }
            catch (Exception e)
            {
                CyneDex.Log.Error(e, "Exception happens when getting the OAuto Token");
                return null;
            }
        }
    }
}
