/*
 * Loads and saves a settings object whose type T is a class.
 */
namespace LorveTor.Common.Xml {
  public interface ISettingsStorage<T> where T : class {
    T Load();
    void Save(T t);
  }
}
