/*
 * Carries one value, the number of microns that a single image pixel spans, and sets it at
 * construction.
 */
namespace LiveView.Logic.CrossCutting.Events {
    public class ScaleChangedArgs {
        public double OnePixelLengthMicrons { get; set; }

        public ScaleChangedArgs(double onePixelLengthMicrons) {
            OnePixelLengthMicrons = onePixelLengthMicrons;
        }
    }
}
