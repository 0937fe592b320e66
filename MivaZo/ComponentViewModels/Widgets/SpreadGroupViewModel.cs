/*
 * Group layout that spreads its visible members evenly between the positions of its first and last
 * members by GroupWidgetNumber.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using SoldeVo.Enums;

namespace MivaZo.ComponentViewModels.Widgets
{
	public class SpreadGroupViewModel : GroupWidgetViewModel
	{
		public SpreadGroupViewModel(int groupId) : base(groupId) {}

		public override void RepositionWidgets()
		{
			if (widgetList.Count < 2)
			{
				return; // can't spread just one widget
			}

			// normal sorting
			widgetList.Sort((a, b) => a.Widget.GroupWidgetNumber.CompareTo(b.Widget.GroupWidgetNumber));

			WidgetViewModel firstWidget = widgetList.First();
			WidgetViewModel lastWidget = widgetList.Last();

			// The span uses the first and last members even when they are hidden, and the larger
			// absolute span picks the axis, with ties going vertical.
			double xSpan = lastWidget.Widget.locationX - firstWidget.Widget.locationX;
			double ySpan = lastWidget.Widget.locationY - firstWidget.Widget.locationY;
			bool horizontalSpread = Math.Abs(xSpan) > Math.Abs(ySpan);

			// get the visible widgets and sort by configured order
			List<WidgetViewModel> visibleWidgets = widgetList.FindAll(w => w.IsVisible);
			visibleWidgets.Sort((a, b) => a.Widget.GroupWidgetNumber.CompareTo(b.Widget.GroupWidgetNumber));

			// calculate the spacing
			double x = firstWidget.Widget.locationX;
			double y = firstWidget.Widget.locationY;
			// Endpoints at x 0 and 90 with four visible widgets give spacing 30 and positions 0,
			// 30, 60, 90; the other coordinate is set to the first widget's value for all of them.
			double spacing = horizontalSpread ?
							 xSpan / (visibleWidgets.Count - 1) :
							 ySpan / (visibleWidgets.Count - 1);

			// space out the images and calculate new transformation values
			foreach (WidgetViewModel widget in visibleWidgets)
			{
				double xMovement = x - widget.Widget.locationX;
				double yMovement = y - widget.Widget.locationY;

				widget.Widget.locationX = x;
				widget.Widget.locationY = y;

				if (horizontalSpread)
				{
					x += spacing;
				}
				else
				{
					y += spacing;
				}

				// Components move by the difference between old and new location, so the images
				// keep their offset from their widget.
				widget.RelocateComponents(xMovement, yMovement);                
			}
		}
	}
}
