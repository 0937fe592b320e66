using System.Collections.Generic;
using System.Threading.Tasks;
using MivaZo.Helpers;
using SoldeVo;
using Xamarin.Forms;
using Xunit;
using Image = SoldeVo.Image;

namespace IxsaRia.Tests
{
    public class LayoutHelperTests
    {
        // A 200x200 background on an 800x400 page scales by 2 and is centred (offset 200); on a
        // 400x800 page it scales by 2 with no offset. Widget coordinates count up from the
        // background's bottom edge and come out counting down from its top.
        [Theory]
        [InlineData(800, 400, 220)]
        [InlineData(400, 800, 20)]
        public async Task WidgetIsFlippedScaledAndOffsetAgainstTheBackground(double pageWidth, double pageHeight, double x)
        {
            var background = new Image { Width = 200, Height = 200 };
            var image = new Image { Width = 30, Height = 40 };
            var widget = new ButtonWidget
            {
                locationX = 10, locationY = 20, screenWidth = 30, screenHeight = 40,
                touchX = 10, touchY = 20, touchWidth = 30, touchHeight = 40,
                Images = new List<ComponentImage> { new ComponentImage { Image = image } }
            };
            LayoutHelper.PageWidth = pageWidth;
            LayoutHelper.PageHeight = pageHeight;

            LayoutHelper.DetermineScale(background);
            await LayoutHelper.ScaleWidget(new Rectangle(0, 0, 200, 200), widget);

            var expected = (x, 280.0, 60.0, 80.0);
            Assert.Equal(expected, (widget.locationX, widget.locationY, widget.screenWidth, widget.screenHeight));
            Assert.Equal(expected, (widget.touchX, widget.touchY, widget.touchWidth, widget.touchHeight));
            Assert.Equal(expected, (image.X, image.Y, image.Width, image.Height));
        }
    }
}
