namespace SOLRITRA.Core.Common
{
    /// <summary>
    /// Names shared by the file storages.
    /// </summary>
    public static class Consts
    {
        /// <summary>
        /// The share folder that holds the uploaded document templates.
        /// </summary>
        public const string DocumentTemplateFolder = "DocumentTemplates";
    }
}
