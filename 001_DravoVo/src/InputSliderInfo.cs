/*
 * Plain settable data holder: a slider input position plus three unvalidated double values.
 */
namespace DravoVo
{
    public class InputSliderInfo
    {
        public SliderInputPosition InputPosition { get; set; }
        public double Value { get; set; }
        public double VisibleArea { get; set; }
        public double Density { get; set; }
    }
}
