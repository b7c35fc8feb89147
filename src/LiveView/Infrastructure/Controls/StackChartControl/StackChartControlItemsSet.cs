/*
 * The parts of a stacked chart. Update takes one raw value per part and stores each as its
 * percentage of their sum.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace LiveView.Infrastructure.Controls.StackChartControl
{
    public class StackChartControlItemsSet
    {
        public StackChartControlItemsSet(params StackChartControlItem[] items)
        {
            Items = items;
        }

        public IReadOnlyList<StackChartControlItem> Items { get; }

        /// <summary>
        /// E.g. 30 and 70 give 30 and 70 percent, 1 and 3 give 25 and 75. With a sum of zero every
        /// part gets 0.
        /// </summary>
        public void Update(params double[] values)
        {
            if (values.Length != Items.Count)
                throw new ArgumentException("One value per item is expected.", nameof(values));

            var sum = values.Sum();
            for (var i = 0; i < values.Length; i++)
                Items[i].Value = sum > 0 ? values[i] / sum * 100d : 0d;
        }
    }
}
