/*
 * Lays out children left to right, starting a new row when the next one would overflow the width;
 * measure and arrange run the same row-breaking loop, so the positions match the reported size.
 */
using System;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Windows.Foundation;

namespace DaltaNex.App.Controls;

public sealed class WrapPanel : Panel
{
	public double HorizontalSpacing { get; set; } = 8;

	public double VerticalSpacing { get; set; } = 8;

	protected override Size MeasureOverride(Size availableSize)
	{
		double x = 0, y = 0, rowHeight = 0, width = 0;
		foreach (UIElement child in Children)
		{
			// Collapsed children are still measured, then skipped, taking no spacing.
			child.Measure(new Size(availableSize.Width, double.PositiveInfinity));
			if (child.Visibility == Visibility.Collapsed) continue;
			var size = child.DesiredSize;
			// x > 0 puts a child wider than the row on a row of its own. With width 100, spacing 8
			// and children 60 and 50 wide, the second starts at 68, and 68 + 50 > 100, so it
			// wraps.
			if (x > 0 && x + size.Width > availableSize.Width)
			{
				y += rowHeight + VerticalSpacing;
				x = 0;
				rowHeight = 0;
			}
			// The trailing spacing after the last child isn't counted in the width.
			width = Math.Max(width, x + size.Width);
			x += size.Width + HorizontalSpacing;
			rowHeight = Math.Max(rowHeight, size.Height);
		}
		return new Size(width, y + rowHeight);
	}

	protected override Size ArrangeOverride(Size finalSize)
	{
		double x = 0, y = 0, rowHeight = 0;
		foreach (UIElement child in Children)
		{
			if (child.Visibility == Visibility.Collapsed) continue;
			var size = child.DesiredSize;
			if (x > 0 && x + size.Width > finalSize.Width)
			{
				y += rowHeight + VerticalSpacing;
				x = 0;
				rowHeight = 0;
			}
			child.Arrange(new Rect(x, y, size.Width, size.Height));
			x += size.Width + HorizontalSpacing;
			rowHeight = Math.Max(rowHeight, size.Height);
		}
		return finalSize;
	}
}
