namespace Amazon.Client.Metrics
{
	/// <summary>
	/// Describes the device that sends the metric batches; set by whoever creates the metrics client.
	/// </summary>
	public class DeviceInfoManager
	{
		/// <summary>
		/// Gets or sets the serial number of this device.
		/// </summary>
		public string DeviceSerialNumber { get; set; }

		/// <summary>
		/// Gets or sets the device type; it is also sent as the credential of the upload.
		/// </summary>
		public string DeviceType { get; set; }

		/// <summary>
		/// Gets or sets the customer's country of residence.
		/// </summary>
		public string CountryOfResidence { get; set; }

		/// <summary>
		/// Gets or sets the marketplace identifier.
		/// </summary>
		public string MarketPlaceId { get; set; }
	}
}
