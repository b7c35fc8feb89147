/*
 * An IToolManager for tests: it holds a length and an area tool and keeps at most one active, as
 * the program's ToolManager does, without that class's dispatcher-bound subscription (Mono has no
 * WPF dispatcher).
 */
using LiveView.Logic.Tools;

namespace LiveView.Tests.Tools
{
    public class TestToolManager : IToolManager
    {
        public TestToolManager()
        {
            LengthTool = new LengthTool(this);
            AreaTool = new AreaTool(this);
        }

        public LengthTool LengthTool { get; }
        public AreaTool AreaTool { get; }
        public ITool ActiveTool { get; private set; }

        public void Activate(ITool tool)
        {
            DeactivateCurrentTool();
            ActiveTool = tool;
            tool.Activate();
        }

        public void DeactivateCurrentTool()
        {
            ActiveTool?.Deactivate();
            ActiveTool = null;
        }
    }
}
