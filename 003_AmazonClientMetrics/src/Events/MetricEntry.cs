namespace Amazon.Client.Metrics.Events
{
	using System;
	using System.Collections.Generic;
	using System.Globalization;
	using System.Text;
	using Newtonsoft.Json;
	using System.Linq;

	/// <summary>
	/// Represents a single entry that is track by <see cref="MetricsClient"/>
	/// </summary>
	public class MetricEntry
	{
		private static readonly DateTimeOffset ReferenceDateTimeOffset = new DateTimeOffset(1970, 1, 1, 0, 0, 0, TimeSpan.Zero);
		private readonly Dictionary<string, DataPoint> _dataPoints;
		/// <summary>
		/// Static, so one lock is shared by every MetricEntry instance, not one per entry.
		/// </summary>
		private static readonly object LockObject = new object();

		/// <summary>
		/// Initializes a new instance of the <see cref="MetricEntry"/> class.
		/// </summary>
		/// <param name="program">Name of the program being tracked by <see cref="MetricsClient"/>.</param>
		/// <param name="source">
		/// Name of the operation being performed to tracked in by MetricsClient.
		/// </param>
		/// <exception cref="ArgumentNullException">
		/// Thrown if either the program or source argument is null.
		/// </exception>
		public MetricEntry(string program, string source)
		{
			if (program == null)
			{
				throw new ArgumentNullException("program", "[NullGuard] program is null.");
			}

			if (source == null)
			{
				throw new ArgumentNullException("source", "[NullGuard] source is null.");
			}

			// Stamped once at construction in milliseconds since the Unix epoch, UTC; adding data
			// points later does not change it.
			Timestamp = GetTimestamp();
			Program = program;
			Source = source;
			_dataPoints = new Dictionary<string, DataPoint>();
		}

		/// <summary>
		/// Gets the timestamp when <see cref="MetricEntry"/> instance was created.
		/// </summary>
		[JsonProperty("timestamp")]
		public long Timestamp { get; }

		/// <summary>
		/// Gets the name of the program being tracked by <see cref="MetricsClient"/>.
		/// </summary>
		[JsonProperty("program")]
		public string Program { get; }

		/// <summary>
		/// Gets the name of the operation being performed to tracked in by MetricsClient.
		/// </summary>
		[JsonProperty("source")]
		public string Source { get; }

		/// <summary>
		/// Gets the list of data points added to this metric entry.
		/// </summary>
		/// <remarks>
		/// It is important to note that a read on this property returns a copy of the original 
		/// data point store.
		/// </remarks>
		[JsonProperty("dataPoints")]
		public IReadOnlyList<DataPoint> DataPoints
		{
			get
			{
				lock (LockObject)
				{
					// Returns a snapshot list, so callers can enumerate it while other threads
					// keep adding. Order follows dictionary enumeration, not insertion guarantees.
					return _dataPoints.Values.ToList();
				}
			}
		}

		/// <summary>
		/// Gets serializationInfo type
		/// </summary>
		[JsonProperty("_type")]
		public string SerializationInfoType
		{
			get { return "simpleMetricEntry"; }
		}

		/// <summary>
		/// Records a timer data point.
		/// </summary>
		/// <remarks>
		/// <para>
		/// Uses the default data point sample size.
		/// </para>
		/// </remarks>
		/// <param name="timerName">The name of the timer data point.</param>
		/// <param name="timerValue">The value of the timer data point.</param>
		public void AddTimer(string timerName, double timerValue)
		{
			if (timerName == null)
			{
				throw new ArgumentNullException("timerName", "[NullGuard] timerName is null.");
			}

			AddDataPoint(new DataPoint(timerName, Convert.ToString(timerValue, CultureInfo.InvariantCulture), DataPointType.Timer));
		}

		/// <summary>
		/// Records a counter data point.
		/// </summary>
		/// <remarks>
		/// <para>
		/// Uses the default data point sample size.
		/// </para>
		/// </remarks>
		/// <param name="counterName">The name of the counter data point.</param>
		/// <param name="counterValue">The value of the counter data point.</param>
		public void AddCounter(string counterName, double counterValue)
		{
			if (counterName == null)
			{
				throw new ArgumentNullException("counterName", "[NullGuard] counterName is null.");
			}

			AddDataPoint(new DataPoint(counterName, Convert.ToString(counterValue, CultureInfo.InvariantCulture), DataPointType.Counter));
		}

		/// <summary>
		/// Records a distinct attribute data point.
		/// </summary>
		/// <remarks>
		/// The UTF-8 encoded value should have a size in bytes not greater than 300.
		/// If the value exceeds that size an exception is thrown.
		/// </remarks>
		/// <param name="name">The name of the distinct attribute.</param>
		/// <param name="value">The value of the distinct attribute.</param>
		public void AddString(string name, string value)
		{
			if (name == null)
			{
				throw new ArgumentNullException("name", "[NullGuard] name is null.");
			}

			if (value == null)
			{
				throw new ArgumentNullException("value", "[NullGuard] value is null.");
			}

			// The limit counts UTF-8 bytes, not characters: 150 two-byte characters already reach
			// 300.
			if (Encoding.UTF8.GetByteCount(value) > Constants.MaxDiscreteValueStringSize)
			{
				throw new ArgumentException("Value of value exceeded max string size");
			}

			AddDataPoint(new DataPoint(name, value, DataPointType.Discrete));
		}

		private void AddDataPoint(DataPoint dataPoint)
		{
			lock (LockObject)
			{
				// At most 10 data points per entry; the eleventh add throws even if its name is
				// new.
				if(_dataPoints.Count >= Constants.MaxDataPointsPerMetricEntry)
				{
					throw new ArgumentOutOfRangeException("dataPoint", "DataPoints per MetricEntry exceeded");
				}

				// Dictionary.Add throws ArgumentException on a duplicate name, so each name can be
				// recorded once per entry.
				_dataPoints.Add(dataPoint.Name, dataPoint);
			}
		}

		private long GetTimestamp()
		{
			TimeSpan span = DateTimeOffset.UtcNow.Subtract(ReferenceDateTimeOffset);
			// Truncates toward zero, dropping sub-millisecond precision.
			return (long)span.TotalMilliseconds;
		}
	}
}
