/*
 * Adapts a ResourceManager to IResourceProvider, returning the "??" token in place of any string
 * the resources lack. GetString is implemented explicitly, so callers must reach it through the
 * interface.
 */
using System.Resources;

using LorveTor.Common;

namespace SpiroConnect
{
    public class LocalisedResourceProvider : IResourceProvider
    {
        private readonly ResourceManager _rm;
        private const string _missingStringToken = "??";

        public LocalisedResourceProvider( ResourceManager rm )
        {
            _rm = rm;
        }

        string IResourceProvider.GetString( string id )
        {
            return _rm.GetString( id ) ?? _missingStringToken;
        }

        public string MissingStringToken
        {
            get { return _missingStringToken; }
        }
    }
}
