using System;
using System.Windows.Forms;
using System.Windows.Forms.VisualStyles;

namespace BigMailBG
{
	/// <summary>
	/// Turns visual styles on for the dialogs opened while it is in scope, and puts back the
	/// previous state when it is disposed.
	/// </summary>
	public class EnableThemingInScope : IDisposable
	{
		private VisualStyleState previous;
		private bool changed = false;

		public EnableThemingInScope(bool enable)
		{
			if (enable)
			{
				previous = Application.VisualStyleState;
				Application.VisualStyleState = VisualStyleState.ClientAndNonClientAreasEnabled;
				changed = true;
			}
		}

		public void Dispose()
		{
			if (changed)
			{
				Application.VisualStyleState = previous;
			}
		}
	}
}
