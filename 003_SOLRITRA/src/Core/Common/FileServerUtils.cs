/*
 * Registers two storage types with the default type resolver, so each can be looked up by its
 * string name.
 */
using SOLRITRA.Core.Services;

namespace SOLRITRA.Core.Common
{
    public class FileServerUtils
    {
        public static void RegisterAllType()
        {
            TypeResolver.Default.AddOrUpdateKnowTypes("FileServerFolder", typeof(FileServerFolder));
            TypeResolver.Default.AddOrUpdateKnowTypes("AzureFileStorage", typeof(Services.AzureFileStorage));
        }
    }

}
