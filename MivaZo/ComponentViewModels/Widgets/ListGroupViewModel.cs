/*
 * Lays out a list group along the line from its lowest-numbered to its highest-numbered member,
 * skipping hidden members so the visible ones close up. The axis is whichever first-to-last
 * offset, x or y, is larger in magnitude, and ties go to vertical. Each visible item before the
 * last is placed at a running position that starts at the first member and advances by the whole
 * first-to-last offset. The item's components are moved by the same amount.
 */
using System;
using System.Linq;

namespace MivaZo.ComponentViewModels.Widgets
{
    public class ListGroupViewModel : GroupWidgetViewModel
    {
        public ListGroupViewModel(int groupId) : base(groupId)
        {

        }

        public override void RepositionWidgets()
        {
            // Fewer than two members give no direction to lay out along.
            if (widgetList.Count < 2)
            {
                return;
            }

            widgetList.Sort
            (
                delegate (WidgetViewModel a, WidgetViewModel b)
                {
                    return a.Widget.GroupWidgetNumber.CompareTo(b.Widget.GroupWidgetNumber);
                }
            );

            // First and last come from the full sorted list, so hidden end members still set the
            // origin and the offset.
            var first = widgetList.First();
            var last = widgetList.Last();

            double xDelta = last.Widget.locationX - first.Widget.locationX;
            double yDelta = last.Widget.locationY - first.Widget.locationY;

            bool horizontal = Math.Abs(xDelta) > Math.Abs(yDelta);

            var visCopy = widgetList.FindAll(w => w.IsVisible);

            visCopy.Sort
            (
                delegate (WidgetViewModel a, WidgetViewModel b)
                {
                    return a.Widget.GroupWidgetNumber.CompareTo(b.Widget.GroupWidgetNumber);
                }
            );

            double xPos = first.Widget.locationX;
            double firstHeight = 0;
            // Vertical lists align bottom edges: the running y starts at the first member's
            // bottom, using its tallest image, and each item is placed its own height above it. A
            // widget without images throws in First; the exception is caught and the height stays
            // 0.
            if (!horizontal)
            {
                try
                {
                    firstHeight = first.Images.OrderByDescending(w => w.Height).First().Height;
                }
                catch (Exception)
                {
                }
            }
            double yPos = first.Widget.locationY + firstHeight;

            foreach (var item in visCopy)
            {
                // The last member is never moved and anchors the far end.
                if (item == last)
                {
                    continue;
                }

                double itemHeight = 0;
                if (!horizontal)
                {
                    try
                    {
                        itemHeight = item.Images.OrderByDescending(w => w.Height).First().Height;
                    }
                    catch (Exception)
                    {
                    }
                }

                double xMove = xPos - item.Widget.locationX;
                double yMove = yPos - item.Widget.locationY - itemHeight;

                item.Widget.locationX = xPos;
                item.Widget.locationY = yPos - itemHeight;

                if (horizontal)
                {
                    xPos += xDelta;
                }
                else
                {
                    yPos += yDelta;
                }

                // Components are shifted by the same delta applied to the widget's location.
                item.RelocateComponents(xMove, yMove);
            }
        }
    }
}
