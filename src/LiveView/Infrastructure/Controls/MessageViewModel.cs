/*
 * An immutable title and text pair that message dialogs bind to, set once through the constructor.
 */
namespace LiveView.Infrastructure.Controls
{
    public class MessageViewModel
    {
        public string Title { get; }
        public string Text { get; }

        public MessageViewModel(string title, string text)
        {
            Title = title;
            Text = text;
        }
    }
}
