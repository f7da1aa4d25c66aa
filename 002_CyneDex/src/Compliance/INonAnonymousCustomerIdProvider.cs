namespace CyneDex.Compliance
{
    /// <summary>
    /// This interface is used to provide unique customerId for a customer.
    /// </summary>
    public interface INonAnonymousCustomerIdProvider
    {
        /// <summary>
        /// Returns a non-anonymous unique customerId which identifies customer.
        /// Returns null if any error occurs.
        /// </summary>
        /// <returns>customerId string</returns>
        string GetNonAnonymousCustomerId();
    }
}
