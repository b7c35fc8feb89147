/*
 * A horizontal stacked bar: one coloured part per item of ItemsSet, as wide as its share, labelled
 * with the item's title and percentage. The bar follows later changes of the item values.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace LiveView.Infrastructure.Controls.StackChartControl
{
    public class StackChartControl : UserControl
    {
        public static readonly DependencyProperty ItemsSetProperty = DependencyProperty.Register(
            nameof(ItemsSet), typeof(StackChartControlItemsSet), typeof(StackChartControl),
            new PropertyMetadata(null, (d, e) => ((StackChartControl)d).OnItemsSetChanged(
                (StackChartControlItemsSet)e.OldValue, (StackChartControlItemsSet)e.NewValue)));

        // The first two match the positive and negative tumour cell colours of the overlay.
        private static readonly Brush[] Palette =
        {
            Freeze(new SolidColorBrush(Color.FromRgb(254, 0, 0))),
            Freeze(new SolidColorBrush(Color.FromRgb(19, 255, 0))),
            Brushes.RoyalBlue,
            Brushes.Orange,
        };

        private readonly Grid _grid = new Grid();

        public StackChartControl()
        {
            MinHeight = 22;
            Content = _grid;
        }

        public StackChartControlItemsSet ItemsSet
        {
            get => (StackChartControlItemsSet)GetValue(ItemsSetProperty);
            set => SetValue(ItemsSetProperty, value);
        }

        private void OnItemsSetChanged(StackChartControlItemsSet oldSet, StackChartControlItemsSet newSet)
        {
            foreach (var item in oldSet?.Items ?? Enumerable.Empty<StackChartControlItem>())
                item.PropertyChanged -= OnItemPropertyChanged;

            _grid.Children.Clear();
            _grid.ColumnDefinitions.Clear();
            if (newSet == null)
                return;

            for (var i = 0; i < newSet.Items.Count; i++)
            {
                newSet.Items[i].PropertyChanged += OnItemPropertyChanged;
                _grid.ColumnDefinitions.Add(new ColumnDefinition());
                var part = new Border
                {
                    Background = Palette[i % Palette.Length],
                    Child = new TextBlock
                    {
                        HorizontalAlignment = HorizontalAlignment.Center,
                        VerticalAlignment = VerticalAlignment.Center,
                        TextTrimming = TextTrimming.CharacterEllipsis,
                        Margin = new Thickness(4, 2, 4, 2),
                    },
                };
                Grid.SetColumn(part, i);
                _grid.Children.Add(part);
            }
            Refresh();
        }

        private void OnItemPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (Dispatcher.CheckAccess())
                Refresh();
            else
                Dispatcher.BeginInvoke(new Action(Refresh));
        }

        /// <summary>
        /// Parts share the width by value; while all values are zero they share it equally.
        /// </summary>
        private void Refresh()
        {
            var items = ItemsSet?.Items;
            if (items == null || items.Count != _grid.ColumnDefinitions.Count)
                return;

            var allZero = items.All(i => i.Value <= 0);
            for (var i = 0; i < items.Count; i++)
            {
                _grid.ColumnDefinitions[i].Width = new GridLength(allZero ? 1 : Math.Max(items[i].Value, 0), GridUnitType.Star);
                ((TextBlock)((Border)_grid.Children[i]).Child).Text = $"{items[i].Title} {items[i].Value:0.#}%";
            }
        }

        private static Brush Freeze(Brush brush)
        {
            brush.Freeze();
            return brush;
        }
    }
}
