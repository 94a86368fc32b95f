using System;
using System.Windows.Media;

namespace Garviro.Utilities
{
	/// <summary>
	/// Static holder; its name shadows System.Windows.Media.LinearGradientBrush within this
	/// namespace.
	/// </summary>
	public static class LinearGradientBrush
	{
		internal static Tuple<double, double> startPoint
		{
			get
			{
				// Value comes from the WPF module's initialiser; this getter adds no logic.
				return WPF.topCenter;
			}
		}

		internal static Tuple<double, double> endPoint
		{
			get
			{
				return WPF.bottomCenter;
			}
		}
	}
}
