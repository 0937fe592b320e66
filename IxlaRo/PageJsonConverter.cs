/*
 * Reads a Page from JSON with Newtonsoft.Json. It loads the object, copies the scalar fields by
 * name and builds the widget list. Each widget gets a concrete class picked from its
 * BaseWidgetTypeId. OnWidgets may be either a space-separated string or an array of numbers. Since
 * CanWrite is false, Newtonsoft writes Page with its default serialization and never calls
 * WriteJson.
 */
using SoldeVo;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace IxlaRo
{
    public class PageJsonConverter : JsonConverter
    {
        public override bool CanConvert(Type objectType)
        {
            return (objectType == typeof(Page));
        }

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            // This setting changes the serializer passed in, so it holds for the nested ToObject
            // calls below and for any later use of that same serializer.
            serializer.ReferenceLoopHandling = ReferenceLoopHandling.Ignore;
            JObject jsonObject = JObject.Load(reader);

            Page page = new Page();
            page.Configuration = (int)jsonObject["Configuration"];
            page.DataType = (string)jsonObject["DataType"];
            page.Id = (int)jsonObject["Id"];
            page.Locked = (bool)jsonObject["Locked"];
            page.Name = (string)jsonObject["Name"];
            page.PageIdentifier = (int)jsonObject["PageIdentifier"];
            page.PageNumber = (int)jsonObject["PageNumber"];
            // Only ReleaseStatusId is read as int?, so it alone may be null or absent; the other
            // int and bool casts need a value that converts.
            page.ReleaseStatusId = (int?)jsonObject["ReleaseStatusId"];
            page.ScreenOrientation = (int)jsonObject["ScreenOrientation"];
            page.TimeoutAction = (int)jsonObject["TimeoutAction"];
            page.TimeoutId = (int)jsonObject["TimeoutId"];
            // The text must match exactly: two-digit month, day, hour, minute and second, 24-hour
            // clock, four-digit year; anything else makes ParseExact throw FormatException.
            page.TimeStamp = DateTime.ParseExact((string)jsonObject["TimeStamp"], "MM/dd/yyyy HH:mm:ss", CultureInfo.InvariantCulture);
            page.UpdatePeriod = (int)jsonObject["UpdatePeriod"];
            page.Version = (int)jsonObject["Version"];

            page.Images = new List<ComponentImage>();
            // Images and BaseWidgets must both be present, because iterating a missing property
            // here fails.
            foreach (var img in jsonObject["Images"])
            {
                page.Images.Add(img.ToObject<ComponentImage>(serializer));
            }

            page.BaseWidgets = new System.Collections.ObjectModel.ObservableCollection<BaseWidget>();
            foreach (var widget in jsonObject["BaseWidgets"])
            {
                // A BaseWidgetTypeId matching none of the branches below is skipped without error,
                // and that widget does not appear in the page.
                int widgetId = widget["BaseWidgetTypeId"].Value<int>();
                if (widgetId == (int)BaseWidgetType.Types.Button)
                {
                    page.BaseWidgets.Add(widget.ToObject<ButtonWidget>(serializer));
                }
                else if (widgetId == (int)BaseWidgetType.Types.Graph)
                {
                    page.BaseWidgets.Add(widget.ToObject<GraphWidget>(serializer));
                }
                else if (widgetId == (int)BaseWidgetType.Types.Image)
                {
                    page.BaseWidgets.Add(widget.ToObject<ImageWidget>(serializer));
                }
                else if (widgetId == (int)BaseWidgetType.Types.Numeric)
                {
                    page.BaseWidgets.Add(widget.ToObject<NumericWidget>(serializer));
                }
                else if (widgetId == (int)BaseWidgetType.Types.Overlay)
                {
                    page.BaseWidgets.Add(widget.ToObject<OverlayWidget>(serializer));
                }
                else if (widgetId == (int)BaseWidgetType.Types.Video)
                {
                    page.BaseWidgets.Add(widget.ToObject<VideoWidget>(serializer));
                }
            }

            // A missing or string-typed OnWidgets goes through getOnWidgets; any other token is
            // treated as an array and each element is cast to int.
            if(jsonObject["OnWidgets"] == null || jsonObject["OnWidgets"].Type == JTokenType.String)
            {
                var onWidgetsAsString = (string)jsonObject["OnWidgets"];
                page.OnWidgets = getOnWidgets(onWidgetsAsString);
            }
            else
            {
                page.OnWidgets = jsonObject["OnWidgets"].Select(token => (int)token).ToList();
            }

            return page;
        }

        /// <summary>
        /// Sorts the on widgets string into a List of ints
        /// </summary>
        /// <param name="onWidgetStr">The string to sort into a list of on widget IDs</param>
        /// <returns>A List of on Widget IDs</returns>
        private List<int> getOnWidgets(string onWidgetStr)
        {
            List<int> retList = new List<int>();
            if (string.IsNullOrEmpty(onWidgetStr))
            {
                return retList;
            }
            // Splitting on single spaces and skipping tokens that fail int.Parse turns "3 7 x  12"
            // into [3, 7, 12]; "x" and the empty token from the double space are dropped.
            var onWidgets = onWidgetStr.Split(' ');
            foreach(string widget in onWidgets)
            {
                try
                {
                    int id = int.Parse(widget);
                    retList.Add(id);
                }
                catch
                {
                }
            }

            return retList;
        }

        public override bool CanWrite
        {
            get { return false; }
        }

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            throw new NotSupportedException();
        }
    }
}
