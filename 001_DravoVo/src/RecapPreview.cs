namespace DravoVo
{
    /// <summary>
    /// One entry of the recap's page list (RecapWindow step 1): a page preview or a screenshot of
    /// a page, saved into the recap's PDF in Index order.
    /// </summary>
    public class RecapPreview
    {
        public string ImagePath { get; set; }
        public string Name { get; set; }
        public int Index { get; set; }
    }
}
