/*
 * Length units for measurement; each Display name supplies the label shown for that unit.
 */
using System.ComponentModel.DataAnnotations;

namespace LiveView.Logic.Settings.Calibration.Distance
{
    public enum MeasureUnit
    {
        [Display(Name = "mm")]
        mm,
        [Display(Name = "µm")]
        µm,
    }
}
