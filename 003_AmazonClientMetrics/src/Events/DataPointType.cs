namespace Amazon.Client.Metrics.Events
{
	/// <summary>
	/// Specifies how a value of a data point should be interpreted.
	/// </summary>
	[System.Runtime.Serialization.DataContract]
	public enum DataPointType
	{
		/// <summary>
		/// The data point value indicates the type, and is a monotonically
		/// increasing counter.
		/// </summary>
		[System.Runtime.Serialization.EnumMember(Value = "COUNTER")]
		Counter,
		/// <summary>
		/// The data point value indicates a duration of time.
		/// </summary>
		[System.Runtime.Serialization.EnumMember(Value = "TIMER")]
		Timer,
		/// <summary>
		/// The data point value is a discrete value string.
		/// </summary>
		[System.Runtime.Serialization.EnumMember(Value = "DISCRETE")]
		Discrete
	}
}
