/*
 * Returns strings by id and exposes a MissingStringToken property.
 */
namespace LorveTor.Common {
  public interface IResourceProvider {
    string GetString(string id);
    string MissingStringToken { get; }
  }
}
