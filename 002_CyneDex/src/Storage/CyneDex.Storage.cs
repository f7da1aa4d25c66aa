using System;
using System.Collections.Generic;
using System.Threading;
using Amazon.IonDotnet;
using Amazon.IonDotnet.Tree;
using Amazon.IonDotnet.Tree.Impl;
using Amazon.IonDotnet.Utils;
using CyneDex.Api;
using CyneDex.Configuration;
using CyneDex.Identifiers.SchemaId;
using CyneDex.Identifiers.SchemaId.Attribute;
using CyneDex.Infrastructure;
using CyneDex.Kpi;
using CyneDex.Metric;
using CyneDex.Serializer;
using CyneDex.Utils;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using Serilog;

namespace CyneDex.Storage
{
    internal abstract class AbstractBatchCreatorScheduler
    {
        private readonly IMetricsConfigurationHelper _metricsConfigurationHelper;
        internal AbstractBatchCreatorScheduler(IMetricsConfigurationHelper metricsConfigurationHelper, string dirName)
        {
            Validation.RequireNonNull(metricsConfigurationHelper, "metricsConfigurationHelper cannot be null.");
            this._metricsConfigurationHelper = metricsConfigurationHelper;
            // The open-time clock starts at construction, so the first timed flush comes no sooner
            // than MaxBatchOpenTimeMillis after creation.
            Interlocked.Exchange(ref _timeLastPublish, DateTimeOffset.Now.ToUnixTimeMilliseconds());
        }

        protected long _timeLastPublish;
        private Timer _timer;

        internal abstract void CheckBatchOpenTimeAndEnqueueIfReady();

        /// <summary>The LastPublishTimeWatcher is an background watcher that repeat scanning the publish time.
        /// When current batch reaches max allowed open time, publish the batch even if it haven't reached max size.</summary>
        internal void ScheduleBatchOpenTimeWatcher()
        {
            try
            {
                // The check period is also the first delay; the batch open time is checked every
                // CheckBatchOpenTimeMillis, so a batch may stay open up to roughly the sum of both
                // settings.
                TimeSpan timeSpan = TimeSpan.FromMilliseconds(_metricsConfigurationHelper.StorageConfiguration.CheckBatchOpenTimeMillis);
                this._timer = new Timer(TimerCallback, null, timeSpan, timeSpan);
            }
            catch (Exception e)
            {
                CyneDex.Log.Error(e, "Unexpected exception while scheduling LastPublishTimeWatcher.");
            }
        }

        private void TimerCallback(Object state)
        {
            try
            {
                // Exceptions are logged here because an exception thrown from a timer callback
                // would otherwise end the process.
                CheckBatchOpenTimeAndEnqueueIfReady();
            }
            catch (Exception e)
            {
                CyneDex.Log.Error(e, "An error occurred when enqueueing batches for transmission.");
            }
        }

        internal virtual void Shutdown()
        {
            try
            {
                // Stopping the timer before disposing keeps later ticks from firing; a callback
                // already running may still finish.
                _timer.Change(-1, -1);
                _timer.Dispose();
            }
            catch (Exception e)
            {
                CyneDex.Log.Error(e, "Unexpected exception on disposing the timer.");
            }
        }

        /// <summary>Check if the batch to be transmitted has collect data for over long.</summary>
        /// <returns> True if the open time before flushing is reached.</returns>
        internal bool MaxBatchOpenTimeReached()
        {
            long currentTime = DateTimeOffset.Now.ToUnixTimeMilliseconds();
            long lastPublish = Interlocked.Read(ref _timeLastPublish);
            // Wall-clock time is used, so a clock change can make a batch look older or newer than
            // it is.
            return (currentTime - lastPublish) >= _metricsConfigurationHelper.StorageConfiguration.MaxBatchOpenTimeMillis;
        }
    }

    /// <summary>
    /// This class create the batches to be published. The MetricEvents are first added to the runningBatch, and when it reaches
    /// either the MaxBatchEntries or MaxBatchByteSize, it will be added to the outbox waiting for transmission.
    /// </summary>
    internal class BatchCreator : AbstractBatchCreatorScheduler
    {
        private readonly IMetricsConfigurationHelper _metricsConfigurationHelper;
        private readonly IStorageManager _storageManager;

        private readonly object _lock = new object();
        public readonly List<IonMetricEvent> RunningBatch = new List<IonMetricEvent>();

        public long TotalBatchSize { get; private set; }

        private readonly string _region;
        private readonly int _storagePriority;
        private readonly IServiceKpiReporter _serviceKpiReporter;

        private static IMetricBatchSerializer _metricBatchSerializer;

        public BatchCreator(IMetricsConfigurationHelper metricsConfigurationHelper, 
                            IStorageManager storageManager, IServiceKpiReporter serviceKpiReporter,
                            string region, int storagePriority)
            : base(metricsConfigurationHelper, storagePriority.ToString())
        {
            _metricsConfigurationHelper = metricsConfigurationHelper;
            _region = region;
            this._storageManager = storageManager;
            this._storagePriority = storagePriority;
            this._serviceKpiReporter = serviceKpiReporter;

            // The serializer field is static, so every BatchCreator built replaces the one shared
            // by all instances.
            _metricBatchSerializer = _metricsConfigurationHelper.UploadConfiguration.CreateMetricBatchSerializer();
            TotalBatchSize = 0;
            ScheduleBatchOpenTimeWatcher();
        }

        /// <summary>Add the metricEvent to runningBatch, enqueueing the current batch first if it would become too large.</summary>
        /// <param name="metricEvent">MetricEvent recorded for a single metric</param>
        internal void AddMetricEvent(IonMetricEvent metricEvent)
        {
            lock (_lock)
            {
                Validation.RequireNonNull(metricEvent, "Parameter metricEvent can not be null");
                // The current batch is enqueued before adding when one more event would pass
                // either limit, so a batch never holds more than MaxBatchEntries events or more
                // than MaxBatchSizeBytes bytes, unless a single event alone is larger. For
                // example, with a 1000-byte limit, 900 bytes held and a 200-byte event, the 900
                // bytes are enqueued first and the event starts a new batch.
                if (WillExceedMaxBatchEntries() || WillExceedMaxBatchSize(metricEvent.SizeInByte))
                {
                    EnqueueBatchForTransmission();
                }

                RunningBatch.Add(metricEvent);
                TotalBatchSize += metricEvent.SizeInByte;
                CyneDex.Log.Information($"addMetricEvent, runningBatch size: {RunningBatch.Count}.");
            }
            
        }

        private bool WillExceedMaxBatchEntries()
        {
            return (RunningBatch.Count + 1) > _metricsConfigurationHelper.StorageConfiguration.MaxBatchEntries;
        }

        private bool WillExceedMaxBatchSize(long metricEventSize)
        {
            return (TotalBatchSize + metricEventSize) > _metricsConfigurationHelper.StorageConfiguration.MaxBatchSizeBytes;
        }

        /// <summary>
        /// Serialize runningBatch and add it to storage. If adding it fails, the batch is dropped and the drop is reported.
        /// Does nothing when runningBatch is empty.
        /// </summary>
        internal void EnqueueBatchForTransmission()
        {
            lock (_lock)
            {
                // An empty batch is never serialized, so timer and Flush calls with no events
                // neither write anything nor renew the publish time.
                if (RunningBatch.Count <= 0)
                    return;
                CyneDex.Log.Information("EnqueueBatchForTransmission");
                try
                {
                    Byte[] serializedBytes = _metricBatchSerializer.Serialize(RunningBatch);
                    _storageManager.AddBatch(serializedBytes, _region, _storagePriority);
                }
                catch (IOException e)
                {
                    CyneDex.Log.Error(e, "Running batch failed to add to disk.");
                    _serviceKpiReporter.Report(KpiMetric.BatchIoExceptionDropped);
                }

                // Cleared even after a failed add, so one bad batch is dropped instead of blocking
                // later events.
                RunningBatch.Clear();
                TotalBatchSize = 0;
                // Renewing the publish time restarts the open-time window, so a batch that filled
                // up by size is not also flushed early by the timer.
                Interlocked.Exchange(ref _timeLastPublish, DateTimeOffset.Now.ToUnixTimeMilliseconds());
            }
        }

        /// <summary>Check if the batch to be transmitted has collect data for over long. Enqueue the transmission if so.</summary>
        internal override void CheckBatchOpenTimeAndEnqueueIfReady()
        {
            lock (_lock)
            {
                // The check runs under the same lock as AddMetricEvent, so a batch cannot be
                // enqueued while an event is half added.
                if (MaxBatchOpenTimeReached())
                {
                    EnqueueBatchForTransmission();
                }
            }
        }

        /// <summary>Stop the watcher and enqueue what remains in the running batch.</summary>
        internal override void Shutdown()
        {
            lock (_lock)
            {
                // The timer is stopped before the final enqueue, so no tick can start a second
                // flush during shutdown.
                base.Shutdown();
                this.EnqueueBatchForTransmission();
            }
        }
    }

    internal class BatchCreatorManager : IBatchCreatorManager
    {
        private readonly IMetricsConfigurationHelper _metricsConfigurationHelper;
        private readonly IStorageManager _storageManager;

        private readonly IServiceKpiReporter _serviceKpiReporter;

        internal IDictionary<string, BatchCreator> MapStoragePriorityToBatchCreator = new Dictionary<string, BatchCreator>();
        
        public BatchCreatorManager(IMetricsConfigurationHelper metricsConfigurationHelper,
                                   IStorageManager storageManager,
                                   IServiceKpiReporter serviceKpiReporter)
        {
            _metricsConfigurationHelper = metricsConfigurationHelper;
            this._storageManager = storageManager;

            this._serviceKpiReporter = serviceKpiReporter;
        }

        public void AddMetricEvent(IonMetricEvent ionMetricEvent)
        {
            CyneDex.Log.Debug("addMetricEvent");

            Validation.RequireNonNull(ionMetricEvent, "Parameter metricEvent can not be null");
            // Events are grouped by both storage priority and region; each distinct pair gets its
            // own BatchCreator, timer and batch.
            int storagePriority = GetStoragePriority(ionMetricEvent);
            String region = ionMetricEvent.Region;
            string batchCreatorKey = $"{storagePriority}_{region}";
            CyneDex.Log.Debug($"storagePriority: {storagePriority}");

            BatchCreator batchCreator;
            // The dictionary has no lock, so concurrent callers of AddMetricEvent may each create
            // a BatchCreator for the same key.
            MapStoragePriorityToBatchCreator.TryGetValue(batchCreatorKey, out batchCreator);
            CyneDex.Log.Debug("batchCreatorKey: " + batchCreatorKey);

            CyneDex.Log.Debug($"mapStoragePriorityToBatchCreator size: {MapStoragePriorityToBatchCreator.Count}");

            if (batchCreator == null) 
            {
                batchCreator = new BatchCreator(_metricsConfigurationHelper, _storageManager, _serviceKpiReporter, region, storagePriority);
                MapStoragePriorityToBatchCreator[batchCreatorKey] = batchCreator;
            }
            
            batchCreator.AddMetricEvent(ionMetricEvent);
        }

        /// <summary>Retrieve storage priority from IonMetricEvent</summary>
        /// <param name="ionMetricEvent"></param>
        /// <returns></returns>
        private int GetStoragePriority(IonMetricEvent ionMetricEvent)
        {
            SchemaId schemaId = new SchemaId(ionMetricEvent.MetricSchemaId.StringValue);
            return schemaId.VersionedAttributes.GetIntegerValue(global::CyneDex.Identifiers.SchemaId.Attribute.Attributes.AttributeV2.StoragePriority);
        }

        public void Shutdown()
        {
            foreach(KeyValuePair<string, BatchCreator> entry in MapStoragePriorityToBatchCreator)
            {
                entry.Value.Shutdown();
            }
        }

        public void Flush()
        {
            foreach (BatchCreator batchCreator in MapStoragePriorityToBatchCreator.Values)
            {
                batchCreator.EnqueueBatchForTransmission();
            }
        }

    }
    /// <summary>
    /// This class pull the Kpi info stored in KpiReporter, and transform the key/Value to MetricEvent.
    /// The event is added to its runningBatch and ran concurrently with the main thread.
    /// </summary>
    internal class KpiBatchCreator : AbstractBatchCreatorScheduler, IKpiBatchCreator
    {
        private static readonly ValueFactory ValueFactory = new Amazon.IonDotnet.Tree.Impl.ValueFactory();

        private readonly DirectoryInfo _directoryOfKpi; 
        private readonly ICustomDeviceUtil _customDeviceUtil;
        private readonly IServiceKpiReporter _serviceKpiReporter;
        private readonly IMetricsConfigurationHelper _metricsConfigurationHelper;
        private readonly IMetricBatchSerializer _metricBatchSerializer;
        public bool IsUploading { get; set; }

        private readonly object _lock = new object();
        private readonly object _uploadingDoneSignal = new object();
        private readonly IDictionary<string, IDictionary<string, long>> _kpiMap
            = new ConcurrentDictionary<string, IDictionary<string, long>>();

        /// <summary>
        /// This initializer will instantiate a directory for Kpi Batch created, and schedule the first time trigger for enqueue Kpi to transmit.
        /// </summary>
        /// <param name="serviceKpiReporter">The manager that manages the MetricGroupScopeSummary/ServiceKpiSummary.</param>
        /// <param name="metricsConfigurationHelper">The configuration.</param>
        /// <param name="serializedBatchDirectory">Folder where the Serialized MetricEvent batch is saved.<param>
        public KpiBatchCreator(IServiceKpiReporter serviceKpiReporter, 
            IMetricsConfigurationHelper metricsConfigurationHelper, IDirectoryInfo serializedBatchDirectory, 
            ICustomDeviceUtil customDeviceUtil) : base(metricsConfigurationHelper, KpiConstant.KpiDirectory)
        {
            Validation.RequireNonNull(serviceKpiReporter, "serviceKPIReporter cannot be null.");
            Validation.RequireNonNull(serializedBatchDirectory, "dirOfMinerva cannot be null.");
            Validation.ValidateArgument(Directory.Exists(serializedBatchDirectory.FullName), "dirOfMinerva must be a valid directory.");

            this._directoryOfKpi = new DirectoryInfo(Path.Combine(serializedBatchDirectory.FullName, KpiConstant.KpiDirectory)); 
            if (!Directory.Exists(_directoryOfKpi.FullName)) {
                Directory.CreateDirectory(_directoryOfKpi.FullName);
            }
            this._customDeviceUtil = customDeviceUtil;
            this._serviceKpiReporter = serviceKpiReporter;
            this._metricsConfigurationHelper = metricsConfigurationHelper;
            this._metricBatchSerializer = _metricsConfigurationHelper.UploadConfiguration.CreateMetricBatchSerializer();
            ScheduleBatchOpenTimeWatcher();
        }

        /// <summary>Iterate two maps, and merge source into target map.</summary>
        /// <param name="source"></param>
        /// <param name="target"></param>
        internal static void MergeMapForAllMetricGroups(IDictionary<string, IDictionary<string, long>> source,
                                   IDictionary<string, IDictionary<string, long>> target)
        {
            if (source == null)
            {
                return;
            }

            foreach (KeyValuePair<string, IDictionary<string, long>> entry in source)
            {
                string metricGroupId = entry.Key;
                IDictionary<string, long> kpiValues = entry.Value;
                // Groups missing from the target are added as new dictionaries, so the source maps
                // are never shared into the target.
                target.TryGetValue(metricGroupId, out IDictionary<string, long> targetValues);
                if (targetValues == null)
                {
                    targetValues = new Dictionary<string, long>();
                    target[metricGroupId] = targetValues;
                }
                MergeMapForSingleMetricGroup(source: kpiValues, target: targetValues);
            }
        }

        /// <summary>Iterate two maps, and merge source into target map for a single Metric Group.</summary>
        /// <param name="source"></param>
        /// <param name="target"></param>
        internal static void MergeMapForSingleMetricGroup(IDictionary<string, long> source, 
            IDictionary<string, long> target)
        {
            foreach (KeyValuePair<string, long> entry in source)
            {
                string metric = entry.Key;
                long value = entry.Value;
                // Values for the same KPI name are added together; names only in the target stay
                // as they are.
                if (target.ContainsKey(metric))
                {
                    value += target[metric];
                }
                target[metric] = value;
            }
        }


        /// <summary>Convert the kpiInfo, which is a map of MetricGroupId => kpiValues (kpiValues is a map of kpiName => metricValue), 
        /// with a map of metricGroupId =>to MetricEvents. This method iterate the first level map to create the new MetricEvents.</summary>
        /// <param name="mapMetricGroupToKpiValues"></param>
        /// <param name="deviceType"></param>
        /// <returns></returns>
        private List<IonMetricEvent> ConvertKpiMapToIonMetricEvents(
            IDictionary<string, IDictionary<string, long>> mapMetricGroupToKpiValues, 
            string deviceType)
        {

            /**
             *  KpiInfo = customerMetricGroupId + kpiValues
             *  kpiValues = <Kpi, Value>
             *  kpiValuesForEachMetricGroupId = <MetricGroupId, kpiValues>
             *  ionSchemaId = "ckpi/2/00f30233"
             *  Struct content = {
             *      "customerMetricGroupId"=customerMetricGroupId
             *      "deviceType"=deviceType
             *      kpiValues
             *      }*/
            List<IonMetricEvent> ionMetricEvents = new List<IonMetricEvent>();
            // One timestamp is taken for the whole cycle, so every KPI event in a batch carries
            // the same creation time.
            DateTimeOffset timeCreated = DateTimeOffset.Now;
            foreach (KeyValuePair<string, IDictionary<string, long>> entry in mapMetricGroupToKpiValues)
            {
                IIonValue minervaName = ValueFactory.NewSymbol(KpiConstant.KpiMetricGroupId);
                IIonValue schemaId = ValueFactory.NewSymbol(KpiConstant.KpiMetricSchemaId);

                //each metricValue, we will transform as a Struct
                string customerMetricGroup = entry.Key;
                IDictionary<string, long> kpiValues = entry.Value;
                IIonValue attributes = ValueFactory.NewEmptyStruct();
                attributes.SetField(KpiConstant.CustomerMetricGroupId, 
                    ValueFactory.NewSymbol(customerMetricGroup));
                attributes.SetField(PredefinedMethods.GetKey(Predefined.DeviceType), 
                    ValueFactory.NewSymbol(deviceType));

                foreach (KeyValuePair<string, long> value in kpiValues)
                {
                    string kpiKey = value.Key;
                    long kpiValue = value.Value;
                    // KPI names share the struct with customerMetricGroupId and the device-type
                    // field; a KPI with one of those names replaces that field.
                    attributes.SetField(kpiKey, ValueFactory.NewInt(kpiValue));
                }

                IIonValue guid = ValueFactory
                    .NewString(Guid.NewGuid().ToString());

                IonMetricEvent ionMetricEvent = new IonMetricEvent(
                    metricGroupId: (IIonSymbol)minervaName,
                    metricSchemaId: (IIonSymbol)schemaId,
                    clientTimestamp: (IIonTimestamp)TimeHelper.MakeTimestampWithPrecision(timeCreated),
                    metricEventId: (IIonString)guid,
                    keyValuePairs: (IIonStruct)attributes);
                ionMetricEvents.Add(ionMetricEvent);
            }

            return ionMetricEvents;
        }

        /// <summary>Convert the MetricEvent, where each MetricEvent with the same customerMetricGroupId will be 
        /// Merged together to form a map of metricGroupId =>to MetricEvents.
        /// This function iterate the ionMetricEvents to fetch Struct where metricGroupId is extracted and stored,
        /// then all the <key, value> pairs is iterated and stored with the same metricGroupId.
        /// </summary>
        /// <param name="ionMetricEvents"></param>
        /// <returns></returns>
        private static IDictionary<string, IDictionary<string, long>> ConvertIonMetricEventsToMapMetricGroupIdToKpiValues(List<IonMetricEvent> ionMetricEvents)
        {
            IDictionary<string, IDictionary<string, long>> mapMetricGroupIdToKpiValues =
                new Dictionary<string, IDictionary<string, long>>();
            foreach (IonMetricEvent ionMetricEvent in ionMetricEvents)
            {
                IIonStruct struc = ionMetricEvent.KeyValuePairs;
                string customerMetricGroupId = ((IIonText)struc.GetField(KpiConstant.CustomerMetricGroupId)).StringValue;
                mapMetricGroupIdToKpiValues.TryGetValue(customerMetricGroupId, out IDictionary<string, long> kpiValues);
                if (kpiValues == null)
                {
                    kpiValues = new Dictionary<string, long>();
                    mapMetricGroupIdToKpiValues[customerMetricGroupId] = kpiValues;
                }
                FillKpiValueMapWithKeyValuePair(struc, kpiValues);
            }

            return mapMetricGroupIdToKpiValues;
        }

        /// <summary>Collect the KPI and store in memory for local aggregation.</summary>
        /// <param name="keyValuePairs">The ionStruct consists of the kpi metric</param>
        /// <param name="mapKpiToValue">The input and output map</param>
        private static void FillKpiValueMapWithKeyValuePair(IIonStruct keyValuePairs, IDictionary<string, long> mapKpiToValue)
        {
            foreach (IIonValue value in ((IIonContainer)keyValuePairs))
            {
                // Only Int fields are summed, so the customerMetricGroupId and device-type symbols
                // in the struct are skipped.
                if (value.Type() == IonType.Int)
                {
                    string field = value.FieldNameSymbol.Text;
                    long localValue = ((IIonInt)value).LongValue;
                    if (mapKpiToValue.TryGetValue(field, out long preValue))
                    {
                        localValue += preValue;
                    }
                    mapKpiToValue[field] = localValue;
                }
            }
        }

        /// <summary>Collect the KPI and store in memory for local aggregation.</summary>
        /// <param name="ionMetricEvent">The metricEvent to be added to runningBatch.</param>
        public void RecordClientKpiMetricEvent(IonMetricEvent ionMetricEvent)
        {
            lock (_lock)
            {
                IIonStruct struc = ionMetricEvent.KeyValuePairs;
                string customerMetricGroupId = ((IIonText)struc.GetField(KpiConstant.CustomerMetricGroupId)).StringValue;
                // A new group map is a plain Dictionary; it is guarded only by _lock, not by the
                // concurrent outer map.
                _kpiMap.TryGetValue(customerMetricGroupId, out IDictionary<string, long> mapKpiToValue);
                if (mapKpiToValue == null)
                {
                    mapKpiToValue = new Dictionary<string, long>();
                    _kpiMap[customerMetricGroupId] = mapKpiToValue;
                }
                FillKpiValueMapWithKeyValuePair(struc, mapKpiToValue);
            }
        }
        /// <summary>This method gets the service KPI map, clearing it at the source, and merges it into _kpiMap.</summary>
        private void PullServiceKpiMap()
        {
            lock (_lock)
            {
                MergeMapForAllMetricGroups(
                    _serviceKpiReporter.GetAndClearKpiMap().ToDictionary(x => x.Key, x=>EnumKeyToStringKey(x.Value)), 
                    _kpiMap);
            }
        }

        private IDictionary<string, long> EnumKeyToStringKey(IDictionary<KpiMetric, long> source)
        {
            return source.ToDictionary(x => KpiMetricMethods.MetricName(x.Key), x => x.Value);
        }

        /// <summary>
        /// The scheduler for enqueueKpiBatchForTransmission. Waits while an upload is in progress, then enqueues the KPI batch.
        /// </summary>
        internal override void CheckBatchOpenTimeAndEnqueueIfReady()
        {
            // The watcher skips the cycle when neither the local map nor the service reporter
            // holds any KPI, so no empty batch file is written and the open time is not renewed.
            bool hasNoKpiInMap = (_kpiMap.Count <= 0) // no local KPI in map
                && !(_serviceKpiReporter.KpiMapCount > 0); // and no central KPI in map
            if (!MaxBatchOpenTimeReached() || hasNoKpiInMap)
            {
                return;
            }

            // Waits in 100 ms steps until IsUploading turns false, so the KPI file is not
            // rewritten while an upload may be reading it; SendUploadDoneSignal wakes the wait
            // early.
            lock (_uploadingDoneSignal)
            { //In case it is in the middle of _uploading.
                while (IsUploading)
                {
                    try
                    {
                        // The timeout re-checks IsUploading even if a pulse is missed, since the
                        // pulse is only sent while the lock is held and nothing here records it.
                        Monitor.Wait(_uploadingDoneSignal, 100);
                    }
                    catch (ThreadInterruptedException e)
                    {
                        CyneDex.Log.Error(e, "Exception in purgeExpiredBatches.");
                        return;
                    }
                }
            }

            // Taken as in Shutdown, so RecordClientKpiMetricEvent cannot change the map while it
            // is merged, saved and cleared.
            lock (_lock)
            {
                EnqueueBatchForTransmission();
            }
        }

        /// <summary>Pull the KPI and local KPI stored on disk, merge to data structure concurrentMap, convert to MetricEvents, 
        /// and serialize these MetricEvents to disk for next pull to transmit.</summary>
        internal void EnqueueBatchForTransmission()
        {
            CyneDex.Log.Information("EnqueueKPIBatchForTransmission");
            // 1. get the KPI stored for current cycle and merge to KpiMap
            PullServiceKpiMap();

            // 2. read existing map entry read from disk and merge it with KpiMap into a new map,
            // so that KpiMap never holds the disk totals
            IDictionary<string, IDictionary<string, long>> mapMetricGroupToKpiInfoOnDisk = ReadKpiBatchFile();
            var kpiMapWithDiskTotals = new Dictionary<string, IDictionary<string, long>>();
            MergeMapForAllMetricGroups(source: _kpiMap, target: kpiMapWithDiskTotals);
            if (mapMetricGroupToKpiInfoOnDisk != null)
            {
                MergeMapForAllMetricGroups(source: mapMetricGroupToKpiInfoOnDisk, 
                    target: kpiMapWithDiskTotals);
            }

            // 3. convert map to list to ready for _serializing
            string deviceType = string.IsNullOrEmpty(_customDeviceUtil.DeviceType)
                ? "UNKNOWN"
                : _customDeviceUtil.DeviceType;
            List<IonMetricEvent> ionKpiMetricEvents = ConvertKpiMapToIonMetricEvents(kpiMapWithDiskTotals, deviceType);

            // 4. _serialize the KPIs in memory, rewrite kpi info
            byte[] serializedKpiMetricEvents = null;
            try
            {
                serializedKpiMetricEvents = _metricBatchSerializer.Serialize(ionKpiMetricEvents);
            }
            catch (IOException e)
            {
                CyneDex.Log.Error(e, "An error occurs when converting KPI metric events to Ion Binary.");
            }

            // A failed serialization returns before the map is cleared, so this cycle's totals
            // stay in memory; the next cycle merges the disk file with them again.
            if (serializedKpiMetricEvents == null)
            {
                // We don't really do anything about the KPIs. It'll remain unprocessed until the next enqueue.
                return;
            }

            try
            {
                // The file is truncated first, so it holds exactly one serialized batch, as the read
                // path relies on.
                using (var fileStream = new FileStream(GetKpiFilePath(), FileMode.Create, FileAccess.Write)) //must able to create a file
                {
                    fileStream.Write(serializedKpiMetricEvents);
                }
            }
            catch (IOException e)
            {
                CyneDex.Log.Error(e, "An error occurs when writing KPI metrics to disk.");
            }
            // The map is cleared even when the disk write failed, so totals from this cycle are
            // lost in that case; step 2 merged the disk totals into what was written, so the file
            // holds the full running sum.
            _kpiMap.Clear();

            // 5. Renew timeLastPublish
            Interlocked.Exchange(ref _timeLastPublish, 
                DateTimeOffset.Now.ToUnixTimeMilliseconds());
        }

        /// <summary>Attempt to read the KPI file and return the data within. If the read
        /// fails with an IO error, we return null.
        /// </summary>
        /// <returns>Map value to map for each metric group</returns>
        internal IDictionary<string, IDictionary<string, long>> ReadKpiBatchFile()
        {
            IDictionary<string, IDictionary<string, long>> localkpiInfo = null;
            FileInfo currentKpiFile = new FileInfo(GetKpiFilePath());
            // A missing or empty file gives null, which callers treat as having no earlier totals.
            if (currentKpiFile.Exists && currentKpiFile.Length > 0)
            {
                try
                {
                    byte[] serializedKpiMetricEvents = File.ReadAllBytes(currentKpiFile.FullName);
                    localkpiInfo = 
                        ConvertIonMetricEventsToMapMetricGroupIdToKpiValues(_metricBatchSerializer.Deserialize(serializedKpiMetricEvents).ToList());
                }
                catch (IOException e)
                {
                    CyneDex.Log.Error(e, "An error occurs when reading KPI file.");
                }
            }
            return localkpiInfo;
        }

        /// <summary>Build the KPI file path. File Name is "KPIBATCH_us-west-2_0001"</summary>
        /// <returns>The fileName</returns>
        private string GetKpiFilePath()
        {
            return Path.Combine(_directoryOfKpi.FullName, GetKpiFileName());
        }

        public string GetKpiFileName()
        {
            string region = _metricsConfigurationHelper.UploadConfiguration.KpiRegion;
            // One file per KPI region; the fixed suffix means every cycle rewrites the same file.
            return "KPIBATCH_" + region + "_0001";
        }

        /// <summary>Inform the concurrent thread that _uploading is done, allowing kpiBatchCreator to enqueue batch for transmission.</summary>
        public void SendUploadDoneSignal()
        {
            lock (_uploadingDoneSignal)
            {
                Monitor.PulseAll(_uploadingDoneSignal);
            }
        }

        /// <summary>Stop the watcher and write out the kpiMap on shutdown.</summary>
        internal override void Shutdown()
        {
            // The final write runs under _lock, so RecordClientKpiMetricEvent cannot add counters
            // while the map is being saved and cleared.
            lock (_lock)
            {
                base.Shutdown();
                EnqueueBatchForTransmission();
            }
        }

        void IKpiBatchCreator.Shutdown()
        {
            Shutdown();
        }
    }
}
