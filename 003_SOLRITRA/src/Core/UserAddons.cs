/*
 * Defines string keys naming the BingSearch and Handwrite user add-ons.
 */
namespace SOLRITRA.Core
{
    public class UserAddons
    {
        public const string BingSearch = "BingSearch";
        public const string Handwrite = "Handwrite";
    }
}
