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
				// Value comes from StartupCode.WPF; this getter adds no logic.
				return StartupCode.WPF.startPoint;
			}
		}

		internal static Tuple<double, double> endPoint
		{
			get
			{
				return StartupCode.WPF.endPoint;
			}
		}
	}
}
