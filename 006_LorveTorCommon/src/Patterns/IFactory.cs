/*
 * Generic factory contract with one parameterless Create method returning T.
 */
namespace LorveTor.Common.Patterns {
  public interface IFactory<T> {
    T Create();
  }
}
