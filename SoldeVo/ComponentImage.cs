/*
 * Binds a set of images to one component under one theme. Each image slot pairs a nullable
 * foreign-key id with a navigation property, so any slot may be empty. The owner is named by
 * BaseWidgetId or PageId, and both may be null. Slots cover a plain image, fill and empty states,
 * handle states, digits zero to nine with decimal and signs, plain state images, an overlay and a
 * background.
 */
using System;
using Newtonsoft.Json;

using SoldeVo.Enums;
using SoldeVo.Interfaces;

namespace SoldeVo
{
    public class ComponentImage : IRowVersioned
    {
        public int Id { get; set; }
        public byte[] RowVersion { get; set; }

        /// <summary>
        /// Unlike the other keys, ThemeId is not nullable, so every entry names a theme id.
        /// </summary>
        public int ThemeId { get; set; }
        public Theme Theme { get; set; }

        /// <summary>
        /// Nullable so that an entry can belong to a page instead; nothing here makes sure that
        /// just one of BaseWidgetId and PageId is set.
        /// </summary>
        public int? BaseWidgetId { get; set; }
        public BaseWidget BaseWidget { get; set; }

        public int? PageId { get; set; }
        // Ignore this property.
        // Writing out pages in all component images, which in turn contain component images,
        // causes recursion and incorrect data to be written out.
        [JsonIgnore]
        public Page Page { get; set; }

        public int? ImageId { get; set; }
        public Image Image { get; set; }

        public int? FillOnId { get; set; }
        public Image FillOn { get; set; }

        public int? FillOffId { get; set; }
        public Image FillOff { get; set; }

        public int? EmptyOnId { get; set; }
        public Image EmptyOn { get; set; }

        public int? EmptyOffId { get; set; }
        public Image EmptyOff { get; set; }

        public int? HandleOnId { get; set; }
        public Image HandleOn { get; set; }

        public int? HandleOffId { get; set; }
        public Image HandleOff { get; set; }

        public int? HandlePressedId { get; set; }
        public Image HandlePressed { get; set; }

        public int? HandleFaultId { get; set; }
        public Image HandleFault { get; set; }

        /// <summary>
        /// Zero to Nine, Decimal, Negative and Positive give one slot per numeric character.
        /// </summary>
        public int? ZeroId { get; set; }
        public Image Zero { get; set; }

        public int? OneId { get; set; }
        public Image One { get; set; }

        public int? TwoId { get; set; }
        public Image Two { get; set; }

        public int? ThreeId { get; set; }
        public Image Three { get; set; }

        public int? FourId { get; set; }
        public Image Four { get; set; }

        public int? FiveId { get; set; }
        public Image Five { get; set; }

        public int? SixId { get; set; }
        public Image Six { get; set; }

        public int? SevenId { get; set; }
        public Image Seven { get; set; }

        public int? EightId { get; set; }
        public Image Eight { get; set; }

        public int? NineId { get; set; }
        public Image Nine { get; set; }

        public int? DecimalId { get; set; }
        public Image Decimal { get; set; }

        public int? NegativeId { get; set; }
        public Image Negative { get; set; }

        public int? PositiveId { get; set; }
        public Image Positive { get; set; }

        /// <summary>
        /// These five plain slots share their state names with the Handle slots above but are
        /// separate keys.
        /// </summary>
        public int? BaseId { get; set; }
        public Image Base { get; set; }
        public int? OnId { get; set; }
        public Image On { get; set; }
        public int? OffId { get; set; }
        public Image Off { get; set; }
        public int? PressedId { get; set; }
        public Image Pressed { get; set; }
        public int? FaultId { get; set; }
        public Image Fault { get; set; }

        public int? OverlayId { get; set; }
        public Image Overlay { get; set; }

        /// <summary>
        /// Page.GetBackgroundImage looks for the first entry where this navigation is not null, so
        /// it needs the navigation loaded and not only BackgroundImageId set.
        /// </summary>
        public int? BackgroundImageId { get; set; }
        public Image BackgroundImage { get; set; }
    }
}
