/*
 * Base for drawing tools: subclasses implement activation, deactivation and drawing, and Redrawn
 * lets them signal that a repaint is needed.
 */
using System.Drawing;
using System.Reactive.Subjects;
using LiveView.Infrastructure.Mvvm;

namespace LiveView.Logic.Tools
{
    public abstract class ToolBase : NotificationObject, ITool
    {
        public const int MessageFontSize = 40;
        /// <summary>
        /// These fields are static, so every tool shares one font and one brush instance.
        /// </summary>
        public static Font MessageFont = new Font("Segoe UI", MessageFontSize);
        public static SolidBrush MessageBrush = new SolidBrush(Color.FromArgb(37, 37, 37));

        public ISubject<System.Reactive.Unit> Redrawn { get; }

        protected ToolBase()
        {
            Redrawn = new Subject<System.Reactive.Unit>();
        }

        public abstract void Activate();

        public abstract void Deactivate();

        public abstract void Draw(Graphics graphics, double? scale = null);
    }
}
