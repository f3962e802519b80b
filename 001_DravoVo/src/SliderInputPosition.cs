using System;

namespace DravoVo
{
  /// <summary>
  /// None is 0, so an unset value means no hit on the slider.
  /// </summary>
  [Serializable]
  public enum SliderInputPosition
  {
    None,
    Thumb,
    Slider,
  }
}
