/*
 * Shows a value and an optional unit as two runs of one text line with their own font sizes; a
 * change to any of the four dependency properties calls Update, which redraws the whole line.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace DaltaNex.App.Controls;

public sealed partial class ValueUnit : UserControl
{
	public static readonly DependencyProperty ValueProperty = DependencyProperty.Register(
		nameof(Value), typeof(string), typeof(ValueUnit), new PropertyMetadata("", (d, _) => ((ValueUnit)d).Update()));

	public static readonly DependencyProperty UnitProperty = DependencyProperty.Register(
		nameof(Unit), typeof(string), typeof(ValueUnit), new PropertyMetadata("", (d, _) => ((ValueUnit)d).Update()));

	public static readonly DependencyProperty ValueSizeProperty = DependencyProperty.Register(
		nameof(ValueSize), typeof(double), typeof(ValueUnit), new PropertyMetadata(14d, (d, _) => ((ValueUnit)d).Update()));

	public static readonly DependencyProperty UnitSizeProperty = DependencyProperty.Register(
		nameof(UnitSize), typeof(double), typeof(ValueUnit), new PropertyMetadata(12d, (d, _) => ((ValueUnit)d).Update()));

	public ValueUnit()
	{
		InitializeComponent();
		// Change callbacks don't run for the default values, so the constructor applies them once.
		Update();
	}

	public string Value
	{
		get => (string)GetValue(ValueProperty);
		set => SetValue(ValueProperty, value);
	}

	public string Unit
	{
		get => (string)GetValue(UnitProperty);
		set => SetValue(UnitProperty, value);
	}

	public double ValueSize
	{
		get => (double)GetValue(ValueSizeProperty);
		set => SetValue(ValueSizeProperty, value);
	}

	public double UnitSize
	{
		get => (double)GetValue(UnitSizeProperty);
		set => SetValue(UnitSizeProperty, value);
	}

	private void Update()
	{
		ValueRun.Text = Value ?? "";
		ValueRun.FontSize = ValueSize;
		UnitRun.FontSize = UnitSize;
		// The space is added only with a unit: Value "5" with Unit "GB" shows "5 GB", with an
		// empty Unit just "5".
		UnitRun.Text = string.IsNullOrEmpty(Unit) ? "" : " " + Unit;
		// Line height steps rather than scales: a ValueSize of 14 or less gives 20, anything
		// larger, such as 16 or 24, gives 28.
		Line.LineHeight = ValueSize > 14 ? 28 : 20;
	}
}
