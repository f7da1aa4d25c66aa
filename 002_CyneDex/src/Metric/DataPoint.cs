/*
 * Pairs a name with a typed value; both are fixed at construction.
 */
namespace CyneDex.Metric
{
    internal class DataPoint
    {
        public string Name { get; }

        public ITypedValue Value { get; }

        internal DataPoint(string name, ITypedValue value)
        {
            Name = name;
            Value = value;
        }
    }
}
