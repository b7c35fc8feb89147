/*
 * Parses pointer messages from viewers and hands each point, with the viewer's colour and
 * interval, to the pointer drawer.
 */
using System.Drawing;
using Newtonsoft.Json.Linq;

namespace LiveView.Logic.Broadcast.Streaming
{
    public class ClientPointerReceiver
    {
        private readonly ClientPointerDrawer _pointerDrawer;
        public ClientPointerReceiver(ClientPointerDrawer pointerDrawer)
        {
            _pointerDrawer = pointerDrawer;
        }

        public void OnBroadcastClientPointer(string json)
        {
            var jtoken = JObject.Parse(json);

            // Expects text such as "rgba(10,20,30,0.5)". Splitting gives
            // ["rgba","10","20","30","0.5"], so indices 1–3 are red, green and blue, and index 4
            // is an alpha fraction: 0.5 * 255 = 127.5, cast to 127.
            var colorItems = jtoken.Value<string>("clientColor")
                .Split(new[] { '(', ',', ')' }, System.StringSplitOptions.RemoveEmptyEntries);

            var r = byte.Parse(colorItems[1]);
            var g = byte.Parse(colorItems[2]);
            var b = byte.Parse(colorItems[3]);

            var color = Color.FromArgb((byte)(float.Parse(colorItems[4], System.Globalization.CultureInfo.InvariantCulture) * 255), r, g, b);

            var jPoints = jtoken.Value<JArray>("points");

            // Each point carries its own interval, which is passed to the drawer unchanged.
            foreach (var item in jPoints)
            {
                var x = item.Value<int>("x");
                var y = item.Value<int>("y");
                var intervalMs = item.Value<int>("interval");

                _pointerDrawer.TranslateAndDraw(x, y, intervalMs, color);
            }
        }
    }
}
