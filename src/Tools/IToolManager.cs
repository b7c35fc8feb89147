/*
 * Contracts for measuring tools that draw onto a Graphics with an optional scale, and for a
 * manager that holds the length and area tools and tracks the single active tool.
 */
using System.Drawing;
using System.Reactive;
using System.Reactive.Subjects;
// ReSharper disable ClassNeverInstantiated.Global

namespace LiveView.Logic.Tools
{
    public interface ITool
    {
        void Activate();
        void Deactivate();

        void Draw(Graphics graphics, double? scale = null);
        /// <summary>
        /// A subject, so callers can both observe it and push to it.
        /// </summary>
        ISubject<Unit> Redrawn { get; }
    }

    public interface IToolManager
    {
        LengthTool LengthTool { get; }
        AreaTool AreaTool { get; }

        ITool ActiveTool { get; }
        
        void Activate(ITool tool);
        void DeactivateCurrentTool();
    }

    public enum MeasurementType
    {
        Length,
        Area,
    }
}
