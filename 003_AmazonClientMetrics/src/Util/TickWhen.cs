namespace Amazon.Client.Metrics.Util
{
	using System;

	/// <summary>
	/// Represents a method that determines if a function should be called (i.e. 'tick').
	/// </summary>
	public delegate bool TickWhen(DateTimeOffset tick, DateTimeOffset lastRan);
}
