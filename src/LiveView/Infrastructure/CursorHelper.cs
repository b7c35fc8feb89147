/*
 * Loads a cursor that is embedded in this assembly as a manifest resource.
 */
using System;
using System.Reflection;
using System.Windows.Forms;

namespace LiveView.Infrastructure
{
    public static class CursorHelper
    {
        public static Cursor CreateCursorFromResource(string manifestResourceName)
        {
            using (var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(manifestResourceName))
            {
                if (stream == null)
                    throw new ArgumentException("No embedded resource " + manifestResourceName, nameof(manifestResourceName));

                return new Cursor(stream);
            }
        }
    }
}
