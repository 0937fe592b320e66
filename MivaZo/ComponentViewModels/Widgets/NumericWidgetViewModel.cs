/*
 * Renders a number as a row of per-character images taken from the widget's image components.
 * ParseCoachCommand scales the raw command value into Value, and the Value setter rebuilds Images
 * through UpdateWidgetState. GetImagesForValue turns the number into glyph images ordered
 * rightmost first, and UpdateWidgetState places them leftward from the widget's right edge after
 * the base image. Each image property scans the component list for the first entry with that slot
 * set, and RelocateComponents moves those image models along with the view models.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using SoldeVo;
using IxlaRo;
using Prism.Mvvm;

namespace MivaZo.ComponentViewModels.Widgets
{
    public class NumericWidgetViewModel : WidgetViewModel
    {
        /// <summary>
        /// Built on the first GetImagesForValue call from the image properties at that moment and
        /// reused afterwards, so component slots filled in later are not seen.
        /// </summary>
        Dictionary<char, Image> digitLookup;
        double value;

        public NumericWidgetViewModel(BaseWidget widget) : base(widget) { }

        public int DecimalPosition
        {
            get
            {
                return (Widget as NumericWidget).decimalPosition;
            }
        }

        public double Value
        {
            get { return value;  }
            set 
            {
                // Setting the same value again skips rebuilding the images.
                if (this.value != value)
                {
                    this.SetProperty(ref this.value, value);
                    UpdateWidgetState();
                }
            }
        }

        public Image BaseImage
        {
            get
            {
                // Null when no component defines a base image; each of these properties rescans
                // the list on every read.
                var tmp = (Widget as NumericWidget).Images.FirstOrDefault(ci => ci.Base != null);

                return tmp != null ? tmp.Base : null;
            }
        }

        public Image ZeroImage
        {
            get
            {
                var tmp = (Widget as NumericWidget).Images.FirstOrDefault(ci => ci.Zero != null);

                return tmp != null ? tmp.Zero : null;
            }
        }

        public Image OneImage
        {
            get
            {
                var tmp = (Widget as NumericWidget).Images.FirstOrDefault(ci => ci.One != null);

                return tmp != null ? tmp.One : null;
            }
        }

        public Image TwoImage
        {
            get
            {
                var tmp = (Widget as NumericWidget).Images.FirstOrDefault(ci => ci.Two != null);

                return tmp != null ? tmp.Two : null;
            }
        }

        public Image ThreeImage
        {
            get
            {
                var tmp = (Widget as NumericWidget).Images.FirstOrDefault(ci => ci.Three != null);

                return tmp != null ? tmp.Three : null;
            }
        }

        public Image FourImage
        {
            get
            {
                var tmp = (Widget as NumericWidget).Images.FirstOrDefault(ci => ci.Four != null);

                return tmp != null ? tmp.Four : null;
            }
        }

        public Image FiveImage
        {
            get
            {
                var tmp = (Widget as NumericWidget).Images.FirstOrDefault(ci => ci.Five != null);

                return tmp != null ? tmp.Five : null;
            }
        }

        public Image SixImage
        {
            get
            {
                var tmp = (Widget as NumericWidget).Images.FirstOrDefault(ci => ci.Six != null);

                return tmp != null ? tmp.Six : null;
            }
        }

        public Image SevenImage
        {
            get
            {
                var tmp = (Widget as NumericWidget).Images.FirstOrDefault(ci => ci.Seven != null);

                return tmp != null ? tmp.Seven : null;
            }
        }

        public Image EightImage
        {
            get
            {
                var tmp = (Widget as NumericWidget).Images.FirstOrDefault(ci => ci.Eight != null);

                return tmp != null ? tmp.Eight : null;
            }
        }

        public Image NineImage
        {
            get
            {
                var tmp = (Widget as NumericWidget).Images.FirstOrDefault(ci => ci.Nine != null);

                return tmp != null ? tmp.Nine : null;
            }
        }

        public Image DecimalImage
        {
            get
            {
                var tmp = (Widget as NumericWidget).Images.FirstOrDefault(ci => ci.Decimal != null);

                return tmp != null ? tmp.Decimal : null;
            }
        }

		public Image NegativeImage
		{
			get
			{
                var tmp = (Widget as NumericWidget).Images.FirstOrDefault(ci => ci.Negative != null);

                return tmp != null ? tmp.Negative : null;
			}
		}

		public Image PositiveImage
		{
			get
			{
                var tmp = (Widget as NumericWidget).Images.FirstOrDefault(ci => ci.Positive != null);

                return tmp != null ? tmp.Positive : null;
			}
		}


        public override void RelocateComponents(double xMovement, double yMovement)
        {
            // The base call shifts the current ImageViewModels; the lines below also shift the
            // underlying Image model of every defined slot.
            base.RelocateComponents(xMovement, yMovement);

			if(PositiveImage != null)
			{
				PositiveImage.X += xMovement;
                PositiveImage.Y += yMovement;
			}

            if(NegativeImage != null)
            {
				NegativeImage.X += xMovement;
				NegativeImage.Y += yMovement;
            }

			if (DecimalImage != null)
			{
				DecimalImage.X += xMovement;
                DecimalImage.Y += yMovement;
			}

			if (NineImage != null)
			{
				NineImage.X += xMovement;
				NineImage.Y += yMovement;
			}

			if (EightImage != null)
			{
				EightImage.X += xMovement;
				EightImage.Y += yMovement;
			}

			if (SevenImage != null)
			{
				SevenImage.X += xMovement;
				SevenImage.Y += yMovement;
			}

			if (SixImage != null)
			{
				SixImage.X += xMovement;
				SixImage.Y += yMovement;
			}

			if (FiveImage != null)
			{
				FiveImage.X += xMovement;
				FiveImage.Y += yMovement;
			}

			if (FourImage != null)
			{
				FourImage.X += xMovement;
				FourImage.Y += yMovement;
			}

			if (ThreeImage != null)
			{
				ThreeImage.X += xMovement;
				ThreeImage.Y += yMovement;
			}

			if (TwoImage != null)
			{
				TwoImage.X += xMovement;
				TwoImage.Y += yMovement;
			}

			if (OneImage != null)
			{
				OneImage.X += xMovement;
				OneImage.Y += yMovement;
			}

			if (ZeroImage != null)
			{
				ZeroImage.X += xMovement;
				ZeroImage.Y += yMovement;
			}

			if (BaseImage != null)
			{
				BaseImage.X += xMovement;
				BaseImage.Y += yMovement;
			}
        }

        public override void UpdateWidgetState()
        {
            base.UpdateWidgetState();

			// Apply width to images for placement purpose
			double moveForward = 0;

			ObservableCollection<ImageViewModel> tmpImages = new ObservableCollection<ImageViewModel>();
			// The base image is always the first entry, and it is added even when BaseImage is
			// null.
			tmpImages.Add(new ImageViewModel(BaseImage, this));

            foreach (var item in GetImagesForValue())
			{
                ImageViewModel imgView = new ImageViewModel(item, this);
                // Glyphs arrive rightmost first, so each is right-aligned to the widget width and
                // then pushed left by the widths already placed: with screenWidth 100 and 10-wide
                // glyphs, the first sits at offset 90, the next at 80, then 70.
                imgView.XPosition = imgView.XPosition + imgView.Parent.Widget.screenWidth - imgView.Width;
                imgView.XPosition -= moveForward;
                tmpImages.Add(imgView);

                moveForward += item.Width;
			}

			// Replacing the whole collection raises ImagesReplaced instead of changing the old
			// collection item by item.
			Images = tmpImages;
        }

		public override void ParseCoachCommand(ActionCommand command)
		{
			base.ParseCoachCommand(command);

			// The raw value is divided by 10 to the power DecimalPosition: 1234 with
			// DecimalPosition 2 becomes 12.34.
			Value = command.Value / Math.Pow(10, DecimalPosition);
		}

		List<Image> GetImagesForValue()
		{
			if (digitLookup == null)
			{
				digitLookup = new Dictionary<char, Image>()
                {
					{'0', ZeroImage },
					{'1', OneImage },
					{'2', TwoImage },
					{'3', ThreeImage },
					{'4', FourImage },
					{'5', FiveImage },
					{'6', SixImage },
					{'7', SevenImage },
					{'8', EightImage },
					{'9', NineImage },
					{'.', DecimalImage }
				};
			}

			List<Image> tmpList = new List<Image>();

            // Zero gets no sign image, and a sign is only added when its image exists.
            if(Value > 0 && PositiveImage != null)
            {
				tmpList.Add(PositiveImage);
            }
			else if (Value < 0 && NegativeImage != null)
			{
				tmpList.Add(NegativeImage);
			}

            // The custom format prints the magnitude in plain digits with up to 339 fractional
            // places and a '.' separator regardless of culture, so no exponent or local separator
            // reaches the split; 12.3 gives the parts "12" and "3".
            string[] parts = Math.Abs(Value).ToString("0." + new string('#', 339), CultureInfo.InvariantCulture).Split('.');

			// Process whole portion of value
            string wholeValue = parts[0];
			for (int i = 0; i < wholeValue.Length; i++)
			{
                char digit = wholeValue[i];
                Image digitImage = null;
                if (digitLookup.ContainsKey(digit))
				{
					digitImage = digitLookup[digit];
				}

                // Any whole-part character without an image empties the list collected so far,
                // sign included, and stops the loop.
                if (digitImage == null)
				{
					tmpList.Clear();
					break;
				}

				tmpList.Add(digitImage);
			}

			// Process the decimal portion
			if (DecimalPosition > 0)
			{
				// When decimals are expected but no decimal image exists, the whole list is
				// emptied.
				if (DecimalImage == null)
				{
					tmpList.Clear();
				}
				else
				{
					tmpList.Add(DecimalImage);

                    for (int i = 0; i < DecimalPosition; i++)
					{
						// The format drops trailing zeros, so missing places default to the zero
						// image: 12.3 with DecimalPosition 2 yields 1, 2, '.', 3, 0. Digits past
						// DecimalPosition are ignored, not rounded.
						Image digitImage = ZeroImage;
                        if (parts.Length > 1 && i < parts[1].Length)
						{
                            digitImage = digitLookup[parts[1][i]];
						}

						if (digitImage == null)
						{
							tmpList.Clear();
							break;
						}

						tmpList.Add(digitImage);
					}
				}
			}

			// Reversed so the rightmost character comes first, as UpdateWidgetState expects when
			// placing from the right edge: the example above becomes 0, 3, '.', 2, 1, with any
			// sign image last.
			tmpList.Reverse();

			return tmpList;
		}

	}
}
