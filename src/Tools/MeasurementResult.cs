/*
 * Carries a finished measurement over the event bus: the type name as text, the display points and
 * the formatted label.
 */
namespace LiveView.Logic.Tools
{
    public class MeasurementResult
    {
        public string Type { get; }
        public DisplayPoint[] Points { get; }
        public string Label { get; }
        
        public MeasurementResult(MeasurementType type, DisplayPoint[] points, string label) {
            Type = type.ToString();
            Points = points;
            Label = label;
        }
    }
}
