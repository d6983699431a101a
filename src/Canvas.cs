/*
 * A focusable, double-buffered panel that lets an optional delegate consume mouse-wheel events
 * before the panel's default handling.
 */
using System;
using System.Windows.Forms;

namespace PictureDis
{
	class Canvas : Panel
	{
		public Func<MouseEventArgs, bool> WheelHandler;
		public Canvas()
		{
			DoubleBuffered = true;
			SetStyle(ControlStyles.Selectable | ControlStyles.ResizeRedraw, true);
			TabStop = true;
		}
		protected override void OnMouseWheel(MouseEventArgs e)
		{
			// If the handler returns true, the event is marked handled when possible and base
			// handling is skipped.
			if (WheelHandler != null && WheelHandler(e))
			{
				var ee = e as HandledMouseEventArgs;
				if (ee != null)
					ee.Handled = true;
			}
			else
				base.OnMouseWheel(e);
		}
	}
}
