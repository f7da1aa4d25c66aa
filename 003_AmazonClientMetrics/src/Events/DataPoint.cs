namespace Amazon.Client.Metrics.Events
{
	using System;
	using Newtonsoft.Json;

	/// <summary>
	/// Represents a placeholder for recording a value for given metric definition at an instant in time
	/// </summary>
	public struct DataPoint : IEquatable<DataPoint>
	{
		/// <summary>
		/// Initializes a new instance of the <see cref="DataPoint"/> struct.
		/// </summary>
		/// <param name="name">The name of this data point.</param>
		/// <param name="value">
		/// The value of this data point.
		/// </param>
		/// <param name="type">
		/// The <see cref="DataPointType"/> of this data point. Used to indicate how the
		/// value should be interpreted.
		/// </param>
		public DataPoint(string name, string value, DataPointType type)
		{
			// Both name and value are required; a null value would serialize as a missing value in
			// the batch.
			if (name == null)
			{
				throw new ArgumentNullException("name", "[NullGuard] name is null.");
			}

			if (value == null)
			{
				throw new ArgumentNullException("value", "[NullGuard] value is null.");
			}

			Name = name;
			Value = value;
			// Every data point starts with the default sample count of 1; no constructor sets
			// another count.
			Samples = Constants.DefaultSamples;
			Type = type;
		}

		/// <summary>
		/// Gets the name of this data point instantiation.
		/// </summary>
		[JsonProperty("name")]
		public string Name { get; }

		/// <summary>
		/// Gets the value of this data point instantiation.
		/// </summary>
		[JsonProperty("value")]
		public string Value { get; }

		/// <summary>
		/// Gets the number of samples for this data point instantiation.
		/// </summary>
		[JsonProperty("samples")]
		public int Samples { get; }

		/// <summary>
		/// Gets the <see cref="DataPointType"/> of this data point instantiation.
		/// </summary>
		[JsonProperty("type")]
		public DataPointType Type { get; }

		/// <summary>
		/// Gets serializationInfo type
		/// </summary>
		[JsonProperty("_type")]
		public string SerializationInfoType
		{
			// Constant type tag written into the JSON so the receiver can tell data points from
			// entries.
			get { return "simpleDataPoint"; }
		}

		/// <summary>
		/// Indicates whether the current object is equal to another object of the same type.
		/// </summary>
		/// <param name="other">An object to compare with this object.</param>
		/// <returns>
		/// true if the current object is equal to the <paramref name="other"/> parameter; otherwise, false.
		/// </returns>
		public bool Equals(DataPoint other)
		{
			if (Name != other.Name)
			{
				return false;
			}

			if (Value != other.Value)
			{
				return false;
			}

			if (Samples != other.Samples)
			{
				return false;
			}

			if (Type != other.Type)
			{
				return false;
			}

			return true;
		}
	}
}
