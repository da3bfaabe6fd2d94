/*
 * Holds one lazily created T per closed generic type, built by the factory passed to Initialise.
 * Initialise must run before the first Instance read, or that read throws
 * InvalidOperationException.
 */
namespace LorveTor.Common.Patterns
{
    public class Singleton<T>
    {
        private static readonly object _lockObject = new object();
        private static T _instance = default(T);
        private static IFactory<T> _factory;

        public static void Initialise(IFactory<T> factory)
        {
            _factory = factory;
        }

        public static T Instance
        {
            get
            {
                lock (_lockObject)
                {
                    if (_factory == null)
                        throw new System.InvalidOperationException("Singleton has not been initialised with a factory");

                    // The lock means creation happens once across threads. A factory that returns
                    // null is asked again on the next read, and a later Initialise does not
                    // replace an instance that was already made.
                    if (_instance == null)
                    {
                        _instance = _factory.Create();
                    }

                    return _instance;
                }
            }
        }
    }
}
