/*
 * Contract for types that return an independent copy of themselves.
 */
namespace LorveTor.Business
{
    public interface IDeepCloneable<T>
    {
        T DeepClone();
    }
}
