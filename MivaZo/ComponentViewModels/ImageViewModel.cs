/*
 * Exposes one widget image for binding. The constructor copies the Image's position and size into
 * its own fields, and later edits to those properties change only the fields, not the Image.
 * Source resolves the image file under the IFileIO root. LayoutBounds packs the four values into
 * one Rectangle for absolute layout.
 */
using SoldeVo;
using MivaZo.ComponentViewModels.Widgets;
using MivaZo.DependencyInterfaces;
using Prism.Mvvm;
using System;
using Xamarin.Forms;
using Image = SoldeVo.Image;

namespace MivaZo.ComponentViewModels
{
    public class ImageViewModel : BindableBase
    {
        #region Fields
        /// <summary>
        /// Backing fields are seeded from the Image once in the constructor; with a null image all
        /// four stay 0.
        /// </summary>
        private Image image;
        private double xPosition;
        private double yPosition;
        private double height;
        private double width;
        #endregion

        #region Properties
        /// <summary>
        /// A plain auto-property with no change notification; it starts fully opaque at 1.
        /// </summary>
        public double Opacity { get; set; } = 1;
        #endregion
        #region Constructor
        public ImageViewModel(Image image, WidgetViewModel parent)
        {
            Parent = parent;
            Image = image;
            if(Image != null)
            {
                xPosition = Image.X;
                yPosition = Image.Y;
                width = Image.Width;
                height = Image.Height;
            }
        }
        #endregion

        #region Properties
        public WidgetViewModel Parent { get; set; }
        public Image Image
        {
            get { return image; }
            set
            {
                // Notifies only when the reference changes. The Width and Height notifications
                // report the stored fields, which this setter does not reload from the new image.
                if (image != value)
                {
                    image = value;
					OnPropertyChanged(() => Source);
                    OnPropertyChanged(() => Width);
                    OnPropertyChanged(() => Height);
                    OnPropertyChanged(() => Image);
                }
            }
        }
        public FileImageSource Source
        {
            get
            {
                if (Image != null)
                {
                    // Builds the file path from the platform storage root plus the image's file
                    // name.
                    string path = System.IO.Path.Combine(DependencyService.Get<IFileIO>().Root, Image.FileName);
					// Any exception from loading or casting the source yields null, the same
					// result as having no image.
					try {
						return (FileImageSource)ImageSource.FromFile(path);
					} catch (Exception) {
						return null;
					}
                }
                else
                {
                    return null;
                }
            }
        }
        public double XPosition
        {
            get
            {
                return xPosition;
            }
            set
            {
                // SetProperty raises XPosition only when the value differs; LayoutBounds is
                // rebuilt on each read and has no notification of its own.
                SetProperty(ref xPosition, value, "XPosition");
            }
        }
        public double YPosition
        {
            get
            {
                return yPosition;
            }
            set
            {
                SetProperty(ref yPosition, value, "YPosition");
            }
        }
        public double Height
        {
            get
            {
                return height;
            }
            set
            {
                SetProperty(ref height, value, "Height");
            }
        }
        public double Width
        {
            get
            {
                return width;
            }
            set
            {
                SetProperty(ref width, value, "Width");
            }
        }
        public Rectangle LayoutBounds
        {
            get
            {
                return new Rectangle(XPosition, YPosition, Width, Height);
            }
        }

        public bool IsHandle { get; set; }
        public bool IsCrop { get; set; }
        public int CropDirection { get; set; }
        #endregion
    }
}
