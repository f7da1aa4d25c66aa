/*
 * Accepts metric events from callers and routes each one through validation, sampling, throttling
 * and compliance checks before handing it to batch creation. A MetricEvent enters through Record
 * and is checked by the key-value and block-list validators. It is then sampled, throttled when
 * the switch is on, and turned into an Ion event by the string-parameter Record overload, which
 * callers holding raw fields can also use directly. RecordIonMetricEvent sends KPI events to the
 * KPI batch creator. It sends all other events to the batch creator manager, after child-profile
 * and usage-collection checks and after predefined values are filled in. Rejections are counted
 * through the periodic and service KPI reporters, and both shutdown paths stop the collaborators
 * in a fixed order with storage last.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Amazon.IonDotnet.Tree.Impl;
using CyneDex.Api;
using CyneDex.Api.Callback;
using CyneDex.Compliance;
using CyneDex.Configuration;
using CyneDex.Identifiers.SchemaId.Attribute.Attributes;
using CyneDex.Kpi;
using CyneDex.Metric;
using CyneDex.Storage;
using CyneDex.Throttle;
using CyneDex.Transport;
using CyneDex.Utils;
using CyneDex.Validator;

namespace CyneDex
{
    internal class MinervaServiceManager : IMinervaServiceManager
    {
        private const string Tag = "MinervaServiceManager";

        /// <summary>
        /// One factory is shared by all instances; it makes the Ion symbol values written by
        /// AddPredefinedValues.
        /// </summary>
        private static readonly ValueFactory ValueFactory = new ValueFactory();

        /// <summary>
        /// Passed as the callback by the one-argument Record overload, which has no caller-supplied
        /// callback.
        /// </summary>
        private readonly NoOpMetricRecordCallback _noOpMetricRecordCallback = new NoOpMetricRecordCallback();

        private readonly string _region;
        /// <summary>
        /// When false the throttler is never consulted, and every valid event that survives
        /// sampling goes on to be recorded.
        /// </summary>
        private readonly bool _isThrottleSwitchOn;
        private readonly ICustomDeviceUtil _customDeviceUtil;
        private readonly IPeriodicKpiReporter _periodicKpiReporter;
        private readonly IServiceKpiReporter _serviceKpiReporter;
        private readonly IStorageManager _storageManager;
        private readonly IMetricsTransmissionManager _metricsTransmissionManager;
        private readonly ITimeHelper _timeHelper;
        private readonly IKpiBatchCreator _kpiBatchCreator;
        private readonly IBatchCreatorManager _batchCreatorManager;
        private readonly IRemoteConfigurationManager _remoteConfigurationManager;
        private readonly MetricEventThrottler _metricEventThrottler;
        private readonly PredefinedKeyUtil _predefinedKeyUtil;
        private readonly KeyValuePairValidator _keyValuePairValidator;
        private readonly BlockListValidator _blockListValidator;
        private readonly IMetricsConfigurationHelper _metricsConfigurationHelper;

        public MinervaServiceManager(
            string region,
            bool runInitialUpload,
            bool isThrottleSwitchOn,
            ITimeHelper timeHelper,
            ICustomDeviceUtil customDeviceUtil,
            IPeriodicKpiReporter periodicKpiReporter,
            IServiceKpiReporter serviceKpiReporter,
            IKpiBatchCreator kpiBatchCreator,
            IStorageManager storageManager,
            IMetricsTransmissionManager metricsTransmissionManager,
            IBatchCreatorManager batchCreatorManager,
            IMetricsConfigurationHelper metricsConfigurationHelper,
            MetricEventThrottler metricEventThrottler,
            PredefinedKeyUtil predefinedKeyUtil,
            IRemoteConfigurationManager remoteConfigurationManager
        )
        {
            _region = region;
            _isThrottleSwitchOn = isThrottleSwitchOn;
            _customDeviceUtil = customDeviceUtil;
            _timeHelper = timeHelper;
            _periodicKpiReporter = periodicKpiReporter;
            // The periodic reporter gets a reference back to this manager before the remaining
            // fields are assigned.
            _periodicKpiReporter.SetMinervaServiceManager(this);
            _serviceKpiReporter = serviceKpiReporter;
            _metricEventThrottler = metricEventThrottler;
            _predefinedKeyUtil = predefinedKeyUtil;
            _kpiBatchCreator = kpiBatchCreator;
            _storageManager = storageManager;
            _batchCreatorManager = batchCreatorManager;
            _metricsTransmissionManager = metricsTransmissionManager;
            _remoteConfigurationManager = remoteConfigurationManager;
            // The key-value validator is given this manager so it can report each failed check
            // through ReportFailedApiValidationKpi.
            _keyValuePairValidator = new KeyValuePairValidator(metricsConfigurationHelper, this);
            _blockListValidator = new BlockListValidator(metricsConfigurationHelper);
            _metricsConfigurationHelper = metricsConfigurationHelper;

            // The initial upload runs on a thread-pool task and the constructor returns without
            // waiting; a failure is only logged as a warning by the continuation.
            if (runInitialUpload)
            {
                Task.Run(() => { _metricsTransmissionManager.RunInitialUpload(); })
                    .ContinueWith((t) =>
                    {
                        if (t.Exception != null)
                        {
                            CyneDex.Log.Warning(
                                "MinervaServiceManager Initial upload failed with error: " +
                                t.Exception.Message);
                        }
                    });
            }
        }

        public void Record(MetricEvent metricEvent)
        {
            RecordMetricEvent(metricEvent, _noOpMetricRecordCallback);
        }


        /// <summary>
        /// The callback is told only about rejections (invalid, sampled out or throttled); a
        /// recorded event and an exception during recording both return without calling it.
        /// </summary>
        public void Record(MetricEvent metricEvent, IMetricRecordCallback callback)
        {
            RecordMetricEvent(metricEvent, callback);
        }

        /// <summary>
        /// The steps run in order: conversion, validation, sampling, throttling, then recording.
        /// Each rejection stops the event there, so a sampled-out event never reaches the
        /// throttler.
        /// </summary>
        private void RecordMetricEvent(MetricEvent metricEvent, IMetricRecordCallback callback)
        {
            // If metric event is of type Aggregated, we need to convert
            // it into a Basic type (KeyValuePairs).
            if (metricEvent.GetType() == typeof(AggregatedMetricEvent))
            {
                ((AggregatedMetricEvent) metricEvent).ConvertAggregatedToKeyValuePairs();
            }

            // The validators have already logged and counted each failure, except an exception
            // inside the key-value validator, which is only logged; here only the callback is
            // told.
            if (!IsMetricEventValid(metricEvent))
            {
                callback.OnError(MetricRecordStatus.InvalidMetricEvent, metricEvent);
                return;
            }

            // An event is kept with a chance of the sampling rate in 100.
            if (Random.Shared.Next(100) >= _metricsConfigurationHelper.SamplingConfiguration.DefaultSamplingRate)
            {
                // Next(100) yields 0 to 99, so with a sampling rate of 25 only draws 0 to 24 keep
                // the event; a rate of 100 keeps every event and 0 drops every one. A dropped
                // event is counted under Sample for its group.
                ReportKpi(KpiMetric.Sample, metricEvent.MetricGroupId);
                callback.OnError(MetricRecordStatus.Sampled, metricEvent);
                return;
            }

            try
            {
                // A throttled event is counted, logged and reported to the callback, and returns
                // without being cleared.
                if (_isThrottleSwitchOn && _metricEventThrottler.ShouldThrottleMetricEvent(metricEvent))
                {
                    ReportKpi(KpiMetric.Throttle, metricEvent.MetricGroupId);

                    CyneDex.Log.Warning("MinervaServiceManager metricEvent was throttled. " +
                                              "metricGroupId: " +
                                              metricEvent.MetricGroupId + ", schemaId: " + metricEvent.SchemaId);

                    callback.OnError(MetricRecordStatus.Throttled, metricEvent);
                    return;
                }

                // The caller's ClientTimestamp is used when it was set, else the current time.
                var clientTimestamp = metricEvent.ClientTimestamp;
                // An unset DateTimeOffset equals default. When it is set, its own offset is kept
                // (for example +05:30 becomes 330 minutes) and the instant is sent as Unix
                // milliseconds.
                var isClientTimestampSet = clientTimestamp != default;
                Record(
                    metricEvent.MetricGroupId,
                    metricEvent.SchemaId,
                    metricEvent.MetricEventId.ToString(),
                    isClientTimestampSet ? clientTimestamp.ToUnixTimeMilliseconds() : _timeHelper.GetCurrentEpoch(),
                    isClientTimestampSet ? (int) clientTimestamp.Offset.TotalMinutes : _timeHelper.GetLocalOffsetInMinutes(),
                    new List<DataPoint>(metricEvent.GetKeyValuePairsAsDataPoints()));

                // Clear runs only on this path; rejected events and an exception thrown before
                // this point leave the event uncleared.
                metricEvent.Clear();
            }
            catch (Exception e)
            {
                // Exceptions here are only logged; the callback is not told and no KPI is counted.
                CyneDex.Log.Error(e, "MinervaServiceManager Exception happens during metric event record");
            }
        }

        /// <summary>
        /// Builds an IonMetricEvent tagged with this manager's region and hands it to
        /// RecordIonMetricEvent. A null dataPoints throws when its Count is read and ends in the
        /// catch below.
        /// </summary>
        public void Record(string metricGroupId, string metricSchemaId, string metricEventId,
            long utcTimestamp, int localOffsetMinutes, List<DataPoint> dataPoints)
        {
            try
            {
                var sb = new System.Text.StringBuilder();
                sb.Append("*****record, region:");
                sb.Append(_region);
                sb.Append(", metricGroupId:");
                sb.Append(metricGroupId);
                sb.Append(", metricSchemaId:");
                sb.Append(metricSchemaId);
                sb.Append(", metricEventId:");
                sb.Append(metricEventId);
                sb.Append(", utcTimestamp:");
                sb.Append(utcTimestamp);
                sb.Append(", localOffsetMinutes:");
                sb.Append(localOffsetMinutes);
                sb.Append(", listOfDataPointEnvelopes size:");
                sb.Append(dataPoints.Count);

                CyneDex.Log.Debug(Tag + " " + sb);

                // A failure in any With call or in Build lands in the catch below.
                var ionMetricEvent = new IonMetricEventBuilder()
                    .WithRegion(_region)
                    .WithMetricGroupId(metricGroupId)
                    .WithSchemaId(metricSchemaId)
                    .WithMetricEventId(metricEventId)
                    .WithUtcTimestamp(utcTimestamp)
                    .WithLocalOffsetMinutes(localOffsetMinutes)
                    .WithDataPoints(dataPoints)
                    .Build();

                // RecordIonMetricEvent catches its own exceptions, so the catch here covers the
                // logging and building steps.
                RecordIonMetricEvent(ionMetricEvent);
            }
            catch (Exception e)
            {
                CyneDex.Log.Error(e, "MinervaServiceManager Failed to create IonMetricEvent from IPC parameters");
                // Build failures are counted under Ipc for the caller's group in the periodic
                // reporter. This is separate from the Ipc count that RecordIonMetricEvent keeps in
                // the service reporter.
                ReportKpi(KpiMetric.Ipc, metricGroupId);
            }
        }

        /// <summary>
        /// Stops each collaborator in turn without uploading; storage is shut down last, after the
        /// batch creators and the transmission manager.
        /// </summary>
        public void Shutdown()
        {
            CyneDex.Log.Information(
                "MinervaServiceManager Shutting down the Minerva Client and write metrics from memory to disk.");
            _remoteConfigurationManager.Shutdown();
            _periodicKpiReporter.Shutdown();
            _metricsTransmissionManager.Shutdown();
            _batchCreatorManager.Shutdown();
            _kpiBatchCreator.Shutdown();
            _storageManager.Shutdown();
        }

        /// <summary>
        /// Uses the same order as Shutdown, except that an upload is run and waited for after the
        /// batch creators stop and before transmission and storage stop. Cancelling the token or a
        /// failed upload ends the wait, and shutdown carries on.
        /// </summary>
        public void ShutdownWithUpload(CancellationToken cancellationToken = default(CancellationToken))
        {
            CyneDex.Log.Information(
                "MinervaServiceManager Shutting down the Minerva Client and write metrics from memory to disk then trigger upload.");
            _remoteConfigurationManager.Shutdown();
            _periodicKpiReporter.Shutdown();

            _batchCreatorManager.Shutdown();
            _kpiBatchCreator.Shutdown();

            try
            {
                Task.Run(() =>
                {
                    _metricsTransmissionManager.RunInitialUpload();
                }, cancellationToken).Wait(cancellationToken);
            }
            catch
            {
            }

            _metricsTransmissionManager.Shutdown();
            _storageManager.Shutdown();
        }

        /// <summary>
        /// Flushes only the regular batch creator manager; the KPI batch creator is not flushed
        /// here.
        /// </summary>
        public void Flush()
        {
            _batchCreatorManager.Flush();
        }

        /// <summary>
        /// Each call counts one Ipc event in the service reporter before any check. KPI events go
        /// straight to the KPI batch creator and skip compliance checks and predefined values.
        /// Other events are dropped by the child-profile or usage-collection checks unless the
        /// schema's attributes allow them; the rest get predefined values and go to the batch
        /// creator manager.
        /// </summary>
        private void RecordIonMetricEvent(IonMetricEvent ionMetricEvent)
        {
            try
            {
                _serviceKpiReporter.Report(KpiMetric.Ipc, KpiConstant.KpiMetricGroupId, 1);
                if (IsKpiMetric(ionMetricEvent))
                {
                    _kpiBatchCreator.RecordClientKpiMetricEvent(ionMetricEvent);
                    _serviceKpiReporter.Report(KpiMetric.RecordOnDisk, KpiConstant.KpiMetricGroupId, 1);
                    return;
                }

                // The compliance attributes are read from the schema id string, parsed here.
                Identifiers.SchemaId.SchemaId schemaId =
                    new Identifiers.SchemaId.SchemaId(ionMetricEvent.MetricSchemaId.StringValue);
                VersionedAttributes versionedAttributes = schemaId.VersionedAttributes;

                // The event is dropped only when both hold: the schema does not allow child
                // profiles and the device reports a child profile.
                if (!versionedAttributes.GetBooleanValue(AttributeV2.AllowChildProfile) &&
                    _customDeviceUtil.ChildProfileVerifier.IsChildProfile())
                {
                    CyneDex.Log.Warning(
                        "MinervaServiceManager Metric event was dropped due to Child profile" +
                        $" compliance check. metricGroupId: {ionMetricEvent.MetricGroupId}, " +
                        $"schemaId: {ionMetricEvent.MetricSchemaId}.");
                    _serviceKpiReporter.Report(
                        KpiMetric.ChildProfile,
                        ionMetricEvent.MetricGroupId.StringValue,
                        1);
                    return;
                }

                // The event is dropped only when the schema is not exempt from opt-out and usage
                // collection is off.
                if (!versionedAttributes.GetBooleanValue(AttributeV2.ExemptFromOptOut) &&
                    !_customDeviceUtil.UserControlVerifier.IsUsageCollectionEnabled())
                {
                    CyneDex.Log.Warning(
                        "MinervaServiceManager Metric event was dropped due to user control" +
                        $" compliance check. metricGroupId: {ionMetricEvent.MetricGroupId}, " +
                        $"schemaId: {ionMetricEvent.MetricSchemaId}.");
                    _serviceKpiReporter.Report(
                        KpiMetric.UserControl,
                        ionMetricEvent.MetricGroupId.StringValue,
                        1);
                    return;
                }

                // Predefined values are set before the event is handed to batching, so the batched
                // event carries them.
                AddPredefinedValues(ionMetricEvent);
                _batchCreatorManager.AddMetricEvent(ionMetricEvent);
                _serviceKpiReporter.Report(KpiMetric.RecordOnDisk, KpiConstant.KpiMetricGroupId, 1);
            }
            catch (Exception e)
            {
                // Any failure is logged with group and schema but not counted as a KPI.
                CyneDex.Log.Error(e,
                    "MinervaServiceManager Exception thrown recording ion metric event. " +
                    $"metricGroupId: {ionMetricEvent.MetricGroupId}, schemaId: {ionMetricEvent.MetricSchemaId}.");
            }
        }

        /// <summary>
        /// Returns true only when the group id equals the KPI group and the parsed schema's
        /// Identifier equals the KPI schema's Identifier; no other part of the two schema ids is
        /// compared.
        /// </summary>
        private bool IsKpiMetric(IonMetricEvent ionMetricEvent)
        {
            if (!ionMetricEvent.MetricGroupId.StringValue.Equals(KpiConstant.KpiMetricGroupId))
            {
                return false;
            }

            Identifiers.SchemaId.SchemaId kpiSchemaId = new Identifiers.SchemaId.SchemaId(KpiConstant.KpiMetricSchemaId);
            Identifiers.SchemaId.SchemaId metricSchemaId =
                new Identifiers.SchemaId.SchemaId(ionMetricEvent.MetricSchemaId.StringValue);

            return kpiSchemaId.Identifier.Equals(metricSchemaId.Identifier);
        }

        /// <summary>
        /// The key-value checks run first; the block list is consulted only for events that pass
        /// them.
        /// </summary>
        private bool IsMetricEventValid(MetricEvent metricEvent)
        {
            return _keyValuePairValidator.IsValid(metricEvent) &&
                   IsMetricEventAllowed(metricEvent);
        }

        /// <summary>
        /// A block-list match is counted both under Denylist and under ApiValidation.
        /// </summary>
        private bool IsMetricEventAllowed(MetricEvent metricEvent)
        {
            if (!_blockListValidator.IsValid(metricEvent))
            {
                ReportFailedApiValidationKpi(
                    metricEvent,
                    KpiMetric.Denylist,
                    "Metric event dropped for matching block list"
                );
                return false;
            }

            return true;
        }

        /// <summary>
        /// Only predefined keys already present in the event are filled in. For each one, the
        /// existing value is replaced with the value PredefinedKeyUtil gives for the event's
        /// schema, stored as an Ion symbol. Predefined keys the event lacks are not added.
        /// </summary>
        private void AddPredefinedValues(IonMetricEvent ionMetricEvent)
        {
            var keyValuePairs = ionMetricEvent.KeyValuePairs;
            var predefinedKeyValues = (Predefined[]) Enum.GetValues(typeof(Predefined));

            foreach (var predefined in predefinedKeyValues)
            {
                if (keyValuePairs.ContainsField(predefined.GetKey()))
                {
                    var predefinedValue =
                        _predefinedKeyUtil.GetPredefinedValue(predefined, ionMetricEvent.MetricSchemaId.StringValue);
                    CyneDex.Log.Debug("MinervaServiceManager Predefined key: " + predefined.GetKey() +
                                            ", Predefined value: " + predefinedValue);
                    keyValuePairs.SetField(predefined.GetKey(), ValueFactory.NewSymbol(predefinedValue));
                }
            }
        }

        /// <summary>
        /// Logs the message with group and schema, then counts two KPIs: the specific one passed in
        /// and the general ApiValidation one. It is called by IsMetricEventAllowed and by
        /// KeyValuePairValidator.
        /// </summary>
        public void ReportFailedApiValidationKpi(MetricEvent metricEvent, KpiMetric kpiMetric, string message)
        {
            CyneDex.Log.Error("MinervaServiceManager " + message +
                                "."
                                + " metricGroupId: " + metricEvent.MetricGroupId
                                + ", schemaId: " + metricEvent.SchemaId);
            ReportKpi(kpiMetric, metricEvent.MetricGroupId);
            ReportKpi(KpiMetric.ApiValidation, metricEvent.MetricGroupId);
        }

        /// <summary>
        /// Every KPI counted here adds one to the periodic reporter for the given group.
        /// </summary>
        private void ReportKpi(KpiMetric kpiMetric, string metricGroupId)
        {
            _periodicKpiReporter.Report(kpiMetric, metricGroupId, 1);
        }
    }
}
