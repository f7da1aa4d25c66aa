/*
 * Uploads one metric batch file by wrapping its text in a JSON envelope with device identity and
 * metadata, then posting it to the endpoint from Constants. UploadMetricBatch builds the request
 * through CreateRequestAsync and sends it on the supplied HttpClient. It deletes the file when the
 * server accepts the batch or answers 400. Other failures leave the file in place and are passed
 * to the feedback provider instead of being rethrown.
 */
namespace Amazon.Client.Metrics.Uploader
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Net;
    using System.Net.Http;
    using System.Net.Http.Headers;
    using System.Text;
    using System.Threading.Tasks;
    using System.Security.Cryptography.X509Certificates;
    using Newtonsoft.Json;

    using Amazon.Client.Metrics.Events;
    using Amazon.Client.Metrics.Infrastructure;

    /// <summary>
    /// Responsible for uploading metric batch to DMS endpoint
    /// </summary>
    internal class MetricBatchUploader : IMetricBatchUploader
    {
        /// <summary>
        /// Supplied by the caller and never disposed here, so one client can serve many uploads.
        /// </summary>
        private readonly HttpClient _httpClient;
        private readonly IFileSystem _fileSystem;
        private readonly DeviceInfoManager _deviceInfoManager;
        private readonly IFeedbackProvider _feedbackProvider;

        private const string StaticCredentialHeader = "x-credential-token";
        private const string ContentTypeValue = "application/json";
        /// <summary>
        /// Filled once in the constructor, so every upload from this instance sends the country and
        /// marketplace strings read at construction.
        /// </summary>
        private readonly Dictionary<string, string> _metaDataDictionary;

        public MetricBatchUploader(
            HttpClient httpClient,
            IFileSystem fileSystem,
            DeviceInfoManager deviceInfoManager,
            IFeedbackProvider feedbackProvider)
        {
            _httpClient = httpClient;
            _fileSystem = fileSystem;
            _deviceInfoManager = deviceInfoManager;
            _feedbackProvider = feedbackProvider;

            _metaDataDictionary = new Dictionary<string, string>
            {
                { "CountryOfResidence", _deviceInfoManager.CountryOfResidence },
                { "MarketPlaceId", _deviceInfoManager.MarketPlaceId },
            };
        }

        public async Task UploadMetricBatch(string metricBatchPath)
        {
            HttpRequestMessage request = null;
            HttpResponseMessage response = null;
            try
            {
                request = await CreateRequestAsync(metricBatchPath);
                // If SendAsync itself throws HttpRequestException, response stays null, the
                // BadRequest check below cannot match, and the file is kept.
                response = await _httpClient.SendAsync(request);
                // Throws HttpRequestException for any non-2xx status, so the file is deleted only
                // after a success status.
                response.EnsureSuccessStatusCode();
                _fileSystem.Delete(metricBatchPath);
            }
            catch (HttpRequestException rex)
            {
                // If the endpoint responded to our request by indicating that the metrics batch failed validation,
                // then we delete that metric batch
                if (response != null && response.StatusCode == HttpStatusCode.BadRequest)
                {
                    _fileSystem.Delete(metricBatchPath);
                }

                _feedbackProvider.OnError(rex);
            }
            catch (Exception ex)
            {
                // Covers other failures, such as the batch file failing to open, and leaves the
                // file on disk.
                _feedbackProvider.OnError(ex);
            }
            finally
            {
                // Either object may still be null if the failure happened before it was assigned.
                request?.Dispose();
                response?.Dispose();
            }
        }

        private async Task<HttpRequestMessage> CreateRequestAsync(string metricBatchPath)
        {
            // The batch file's text goes verbatim between the metricEntries brackets, so it must
            // already be comma-separated JSON values for the body to parse. The result looks like
            // {"deviceSerialNumber":"S",...,"metricEntries":[file text],"metadata":{...}}.
            using (MemoryStream ms = new MemoryStream())
            {
                using (StreamWriter sw = new StreamWriter(ms, Encoding.UTF8))
                {
                    using (Stream contentStream = _fileSystem.OpenFile(metricBatchPath))
                    using (StreamReader contentReader = new StreamReader(contentStream, Encoding.UTF8))
                    {
                        string metricEntriesString = await contentReader.ReadToEndAsync();

                        sw.Write("{\"deviceSerialNumber\":\"" + _deviceInfoManager.DeviceSerialNumber + "\",\n");
                        sw.Write("\"deviceType\":\"" + _deviceInfoManager.DeviceType + "\",\n");
                        sw.Write("\"_type\":\"simpleMetricBatch\",\"tag\":\"DCMDotNet\",\n");

                        sw.Write("\"metricEntries\":[");
                        sw.Write(metricEntriesString);
                        sw.Write("],");

                        sw.Write("\"metadata\":");
                        sw.Write(JsonConvert.SerializeObject(_metaDataDictionary));
                        sw.Write("}");

                        // StreamWriter buffers its text, so without this flush the tail of the
                        // body would be missing from ms.ToArray.
                        sw.Flush();

                        var request = new HttpRequestMessage(
                            HttpMethod.Post,
                            new Uri(Constants.DMSMetricBatchEndPoint));
                        // ToArray copies the bytes, so the content outlives the memory stream
                        // disposed when this method returns.
                        request.Content = new ByteArrayContent(ms.ToArray());
                        request.Content.Headers.ContentType = new MediaTypeHeaderValue(ContentTypeValue);
                        request.Headers.Add(StaticCredentialHeader, _deviceInfoManager.DeviceType);

                        return request;
                    }
                }
            }
        }
    }
}
