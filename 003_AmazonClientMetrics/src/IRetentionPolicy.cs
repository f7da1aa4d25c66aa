namespace Amazon.Client.Metrics
{
    /// <summary>
    /// Interface for removing metric batch files based on max file count and age based removal policies.
    /// </summary>
    internal interface IRetentionPolicy
	{
		/// <summary>
		/// Applies the policy.
		/// </summary>
		void ApplyPolicy();
	}
}
