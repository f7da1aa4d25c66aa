namespace CyneDex.Kpi
{
    /// <summary>
    /// Contains constants for class relative to kpi.
    /// </summary>
    public static class KpiConstant
    {
        public const string KpiDirectory = "KPI";

        //########################################
        //##      RESERVED AREA DO NOT TOUCH    ##
        //# DO NOT CHANGE CONSTANT VALUES BELOW #
        //########################################
        public const string KpiMetricGroupId = "aminerva";
        /// <summary>
        /// The KPI group and schema identifiers are sent as literal strings, so any change to them
        /// alters how the events are identified.
        /// </summary>
        public const string KpiMetricSchemaId = "ckpi/2/00f30233";
        public const string CustomerMetricGroupId = "customerMetricGroupId";
    }
}
