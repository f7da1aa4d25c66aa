/*
 * Exposes one value as an object, a string, a byte size and an Ion value.
 */
using Amazon.IonDotnet.Tree;

namespace CyneDex.Metric {
    public interface ITypedValue
    {
        object Value { get; }
        string ValueAsString { get; }
        bool IsEmpty();
        int GetSizeInBytes();
        IIonValue IonValue { get; }
    }
}
