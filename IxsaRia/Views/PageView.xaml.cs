/*
 * Builds and maintains the visual tree for a page of widgets. The Widgets collection of a
 * PageViewViewModel drives an AbsoluteLayout that holds CropImage views for widget images,
 * transparent gesture buttons as touch zones, and LibVLC video views with a fallback frame. On
 * each Reset of that collection, the layout for the current page Id is taken from a static cache,
 * or built and cached, and then attached to PageLayout. After that the view follows widget,
 * image-collection, image-property and video-source events to add, remove, reposition, show or
 * hide views in place. The subscriptions are recorded in subscribedWidgets so that a page switch
 * or a disappearance can detach them.
 */
namespace IxsaRia.Views
{
    using System;
    using System.Collections.Generic;
    using System.Collections.Specialized;
    using System.ComponentModel;
    using System.Linq;
    using IxsaRia.CustomRenderers;
    using MivaZo;
    using MivaZo.ComponentViewModels;
    using MivaZo.ComponentViewModels.Widgets;
    using MivaZo.EventArguments;
    using MivaZo.Helpers;
    using MivaZo.ViewModelInterfaces;
    using Logging;
    using LibVLCSharp.Forms.Shared;
    using LibVLCSharp.Shared;
    using Prism.Mvvm;
    using Xamarin.Forms;
    using Xamarin.Forms.Xaml;
    using MediaPlayer = LibVLCSharp.Shared.MediaPlayer;

    /// <summary>
    /// Page view.
    /// </summary>
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class PageView : ContentPage
    {
        /// <summary>
        /// Built layouts, keyed by page Id and shared by every PageView instance. A revisited page
        /// reuses its views instead of rebuilding them. The cache is emptied only when
        /// PageViewViewModel.IsCacheUpdate is found set during a Reset.
        /// </summary>
        private static Dictionary<int, AbsoluteLayout> pageLayouts = new Dictionary<int, AbsoluteLayout>();
        private PageViewViewModel context;
        /// <summary>
        /// The layout currently shown inside PageLayout. Every lookup, insertion and removal of
        /// views works on this layout. It stays null until the first Reset that has a page.
        /// </summary>
        private AbsoluteLayout widgetContent;
        /// <summary>
        /// The widgets this view is subscribed to. On a Reset the view model's list already holds
        /// the next page's widgets, so these are the ones to unsubscribe.
        /// </summary>
        private List<WidgetViewModel> subscribedWidgets = new List<WidgetViewModel>();
        /// <summary>
        /// One LibVLC instance serves every player.
        /// </summary>
        private static LibVLC libVLC;

        /// <summary>
        /// Initializes a new instance of the <see cref="PageView"/> class.
        /// </summary>
        public PageView()
        {
            // InitializeComponent is expected to set the BindingContext to a PageViewViewModel. If
            // it does not, context is null and the subscription below throws a
            // NullReferenceException.
            this.InitializeComponent();
            this.context = this.BindingContext as PageViewViewModel;
            this.context.Widgets.CollectionChanged += this.WidgetCollectionChanged;
        }

        /// <summary>
        /// Raises the size allocated event.
        /// </summary>
        /// <param name="width">The allocated width.</param>
        /// <param name="height">The allocated height.</param>
        protected override void OnSizeAllocated(double width, double height)
        {
            base.OnSizeAllocated(width, height);
            // Publishes the allocated page size to LayoutHelper's static properties, so readers of
            // those properties see the latest size.
            LayoutHelper.PageWidth = width;
            LayoutHelper.PageHeight = height;
        }

        /// <summary>
        /// Raises the appearing event.
        /// </summary>
        protected override void OnAppearing()
        {
            this.context.HandleOnAppearing();
        }

        /// <summary>
        /// Raises the disappearing event.
        /// </summary>
        protected override void OnDisappearing()
        {
            // Detaches from every widget and stops the first video player before the view model is
            // told the page is going away.
            this.RemoveHandlers();
            this.context.HandleOnDisappearing();
        }

        /// <summary>
        /// Mirrors changes to the view model's widget list into widgetContent. Add and Remove
        /// assume a Reset has already created widgetContent. Move and Replace actions are ignored.
        /// </summary>
        private void WidgetCollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            switch (e.Action)
            {
                case NotifyCollectionChangedAction.Add:
                    // Each added widget appends its views at the end of the layout, so they draw
                    // above the existing views.
                    foreach (WidgetViewModel newItem in e.NewItems)
                    {
                        this.BuildWidgetView(newItem);
                    }

                    break;
                case NotifyCollectionChangedAction.Remove:
                    // RemoveWidget also drops each removed widget's event subscriptions, not only
                    // its views.
                    foreach (WidgetViewModel oldItem in e.OldItems)
                    {
                        this.RemoveWidget(oldItem);
                    }

                    break;
                case NotifyCollectionChangedAction.Reset:
                    // With no page there is nothing to show. The current layout is hidden but kept
                    // attached, and its handlers are left as they are.
                    if (this.context.Page == null)
                    {
                        if (this.widgetContent != null)
                        {
                            this.widgetContent.IsVisible = false;
                        }

                        return;
                    }

                    // A pending cache update discards every cached layout, so the current page is
                    // rebuilt from its widgets below. The flag is cleared so that later Resets
                    // reuse the cache again.
                    if (PageViewViewModel.IsCacheUpdate)
                    {
                        PageView.pageLayouts.Clear();
                        PageViewViewModel.IsCacheUpdate = false;
                    }

                    // This must run while widgetContent still points to the outgoing layout,
                    // because it unsubscribes that layout's image views and stops its video.
                    this.RemoveHandlers();

                    // Only the first AbsoluteLayout child, the previous page's layout, is removed.
                    // The break stops the enumeration right after the collection changes;
                    // continuing the loop would throw.
                    foreach (View widget in this.PageLayout.Children)
                    {
                        if (widget is AbsoluteLayout)
                        {
                            this.PageLayout.Children.Remove(widget);
                            break;
                        }
                    }

                    // Example: going from page 7 to page 3 and back to 7 builds and caches layout
                    // 7 once. The second visit takes this branch and reuses it.
                    if (PageView.pageLayouts.ContainsKey(this.context.Page.Id))
                    {
                        this.widgetContent = PageView.pageLayouts[this.context.Page.Id];
                        // A reused layout keeps its views but gets no new players. ResetVideos
                        // drops the player references and shows each fallback frame. Image and
                        // touch-zone visibility is then refreshed from IsDisplayed, and the
                        // handlers are attached again.
                        this.ResetVideos();
                        this.UpdateWidgetContextVisibility(this.widgetContent);
                        this.AddHandlers();
                    }
                    else
                    {
                        // BuildWidgetView subscribes to each widget as it builds, so this path
                        // needs no AddHandlers call.
                        this.widgetContent = new AbsoluteLayout();

                        foreach (var widget in this.context.Widgets)
                        {
                            this.BuildWidgetView(widget);
                        }

                        PageView.pageLayouts.Add(this.context.Page.Id, this.widgetContent);
                    }

                    // A layout that was hidden by an earlier Reset without a page is made visible
                    // again when it is reused.
                    this.widgetContent.IsVisible = true;
                    this.PageLayout.Children.Add(this.widgetContent);
                    break;
            }
        }

        /// <summary>
        /// Sets each image view and touch zone to its widget's current IsDisplayed value. An image
        /// view finds its widget through its ImageViewModel's Parent; a touch zone is bound to the
        /// widget itself. Video views and frames are not touched.
        /// </summary>
        private void UpdateWidgetContextVisibility(AbsoluteLayout widgetContent)
        {
            foreach (var subview in this.widgetContent.Children)
            {
                if (subview is CropImage view)
                {
                    if ((view.BindingContext as ImageViewModel)?.Parent is WidgetViewModel parentWidget)
                    {
                        view.IsVisible = parentWidget.IsDisplayed;
                    }
                }
                else if (subview is MR.Gestures.Button button)
                {
                    if (button.BindingContext is WidgetViewModel parentWidget)
                    {
                        button.IsVisible = parentWidget.IsDisplayed;
                    }
                }
            }
        }

        /// <summary>
        /// Used only when a cached layout is reused. It clears every video view's player reference
        /// and shows every fallback frame.
        /// </summary>
        private void ResetVideos()
        {
            foreach (var subview in this.widgetContent.Children)
            {
                if (subview is VideoView view)
                {
                    view.MediaPlayer = null;
                }
                else if (subview is Frame frame)
                {
                    frame.IsVisible = true;
                }
            }
        }

        /// <summary>
        /// Handles a widget's VisibilityChanged event. The bool argument is not read; IsDisplayed
        /// on the sending widget is the value applied.
        /// </summary>
        private void VisibilityChanged(object sender, bool vis)
        {
            if (!(sender is WidgetViewModel widget))
            {
                return;
            }

            foreach (var subview in this.widgetContent.Children)
            {
                // For an image widget, an image view matches when its parent's Widget equals the
                // sender's Widget, and a touch zone matches when it is bound to the sender. For a
                // video widget, every VideoView and Frame met in the layout is updated.
                if (!(widget is VideoWidgetViewModel))
                {
                    if (subview is CropImage view)
                    {
                        if (((view.BindingContext as ImageViewModel)?.Parent is WidgetViewModel parent) &&
                            parent.Widget == widget.Widget)
                        {
                            view.IsVisible = widget.IsDisplayed;
                        }
                    }
                    else if (subview is MR.Gestures.Button button)
                    {
                        if (button.BindingContext == sender)
                        {
                            button.IsVisible = widget.IsDisplayed;
                        }
                    }
                }
                else if (subview is VideoView view)
                {
                    view.IsVisible = widget.IsDisplayed;
                }
                else if (subview is Frame frame)
                {
                    // The fallback frame stays hidden over a video that has a source.
                    frame.IsVisible = widget.IsDisplayed && string.IsNullOrEmpty(((VideoWidgetViewModel)widget).Source);
                }
            }
        }

        /// <summary>
        /// Swaps the image collection this view listens to, then replaces the old images' views
        /// with views for the new images. The new views take the place of the first old view,
        /// keeping their stacking order. Example: with old views at children 3 and 5, both are
        /// removed and the new images are inserted at 3, 4, 5 and onward.
        /// </summary>
        private void ImageReferenceChanged(object sender, ImagesReplacedArgs args)
        {
            var oldCollection = args.OldImages;
            var newCollection = args.NewImages;

            // Moving the CollectionChanged subscription keeps later adds and removes on the new
            // collection reaching this view.
            oldCollection.CollectionChanged -= this.ImageCollectionChanged;
            newCollection.CollectionChanged += this.ImageCollectionChanged;

            // The value stays at -1 when no view for the old images is found. In that case nothing
            // is inserted for the new images.
            var replacedIndex = -1;
            var viewsToDelete = new List<CropImage>();
            for (var i = 0; i < this.widgetContent.Children.Count; i++)
            {
                if (this.widgetContent.Children[i] is CropImage view &&
                    oldCollection.Contains(view.BindingContext as ImageViewModel))
                {
                    if (replacedIndex < 0)
                    {
                        replacedIndex = i;
                    }

                    viewsToDelete.Add(view);
                }
            }

            // Views are collected first and removed afterwards, because the loop above indexes the
            // children while scanning.
            foreach (var viewToDelete in viewsToDelete)
            {
                this.widgetContent.Children.Remove(viewToDelete);
            }

            if (replacedIndex >= 0)
            {
                foreach (var image in newCollection)
                {
                    if (image != null)
                    {
                        // Null entries are skipped without moving the insertion index, so the
                        // non-null images stay contiguous.
                        this.BuildImageView(image, replacedIndex++);
                    }
                }
            }
        }

        /// <summary>
        /// Handles adds and removes within a widget's image collection. Replace, Move and Reset
        /// actions are ignored.
        /// </summary>
        private void ImageCollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            switch (e.Action)
            {
                case NotifyCollectionChangedAction.Add:
                    foreach (var item in e.NewItems)
                    {
                        if (item is ImageViewModel image)
                        {
                            // Images whose parent widget is not on the current page get no view.
                            if (this.context.Widgets.Contains(image.Parent))
                            {
                                this.BuildImageView(image);
                            }
                        }
                    }

                    break;
                case NotifyCollectionChangedAction.Remove:
                    // The HashSet makes a widget with several unmatched removed images reload only
                    // once.
                    var widgetsToReload = new HashSet<WidgetViewModel>();

                    foreach (var item in e.OldItems)
                    {
                        if (item is ImageViewModel image)
                        {
                            // If the removed image has no view of its own, the widget's whole view
                            // set is rebuilt. That rebuild is only done for images that have a
                            // parent.
                            if (!this.RemoveImage(image))
                            {
                                if (image.Parent != null)
                                {
                                    widgetsToReload.Add(image.Parent);
                                }
                            }
                        }
                    }

                    foreach (var widgetToReload in widgetsToReload)
                    {
                        this.ReloadWidget(widgetToReload);
                    }

                    break;
            }
        }

        private void ReloadWidget(WidgetViewModel widgetToReload)
        {
            // RemoveWidget unsubscribes before BuildWidgetView subscribes again, so no handler is
            // attached twice.
            this.RemoveWidget(widgetToReload);
            this.BuildWidgetView(widgetToReload);
        }

        /// <summary>
        /// Removes every CropImage bound to this exact ImageViewModel. It returns false when none
        /// was found, and the caller uses that to fall back to reloading the widget.
        /// </summary>
        private bool RemoveImage(ImageViewModel image)
        {
            var imagesToDelete = new List<View>();
            foreach (var subview in this.widgetContent.Children)
            {
                if (subview is CropImage view)
                {
                    if (view.BindingContext is ImageViewModel viewImage && viewImage == image)
                    {
                        imagesToDelete.Add(subview);
                    }
                }
            }

            foreach (var viewToDelete in imagesToDelete)
            {
                this.widgetContent.Children.Remove(viewToDelete);
            }

            return imagesToDelete.Count > 0;
        }

        /// <summary>
        /// Unsubscribes from the widget and its images, then deletes its views. Removing a handler
        /// that was never added, such as Images.CollectionChanged for a video widget, has no
        /// effect.
        /// </summary>
        private void RemoveWidget(WidgetViewModel widget)
        {
            widget.Images.CollectionChanged -= this.ImageCollectionChanged;
            widget.VisibilityChanged -= this.VisibilityChanged;
            widget.ImagesReplaced -= this.ImageReferenceChanged;
            if (widget is VideoWidgetViewModel videoWidget)
            {
                videoWidget.SourceChanged -= this.VideoSourceChanged;
            }

            // List.Remove drops only the first occurrence, so a widget recorded twice keeps one
            // entry.
            this.subscribedWidgets.Remove(widget);
            foreach (var image in widget.Images)
            {
                image.PropertyChanged -= this.UpdateBounds;
            }

            this.RemoveItemsForWidget(widget);
        }

        /// <summary>
        /// Matches views to the widget by its Widget's Id. Touch zones are matched through their
        /// FunctionalWidgetViewModel, image views through their image's Parent, and any other view
        /// through direct binding to the widget.
        /// </summary>
        private void RemoveItemsForWidget(WidgetViewModel widget)
        {
            // With no Widget there is no Id to match, so no view is removed.
            if (widget.Widget == null)
            {
                return;
            }

            // Matches are collected first and deleted after the loop, because removing children
            // while enumerating them would throw.
            var viewsToDelete = new List<View>();

            foreach (var subview in this.widgetContent.Children)
            {
                if (subview.BindingContext is FunctionalWidgetViewModel functionalWidget)
                {
                    if (functionalWidget.Widget.Id == widget.Widget.Id)
                    {
                        viewsToDelete.Add(subview);
                    }
                }
                else if (subview is CropImage view)
                {
                    if (view.BindingContext is ImageViewModel viewImage)
                    {
                        if (viewImage.Parent?.Widget.Id == widget.Widget.Id)
                        {
                            viewsToDelete.Add(subview);
                        }
                    }
                }
                else if (subview.BindingContext == widget)
                {
                    // A video widget's view and fallback frame carry the widget itself.
                    (subview as VideoView)?.MediaPlayer?.Stop();
                    viewsToDelete.Add(subview);
                }
            }

            foreach (var subview in viewsToDelete)
            {
                this.widgetContent.Children.Remove(subview);
            }
        }

        /// <summary>
        /// Keeps an image view's layout bounds in step with its ImageViewModel. Only changes to the
        /// image or its position or size are acted on; Source, crop and opacity are not.
        /// </summary>
        private void UpdateBounds(object sender, PropertyChangedEventArgs e)
        {
            if (!(sender is ImageViewModel image) ||
                !new List<string> { "Image", "XPosition", "YPosition", "Width", "Height" }.Contains(e.PropertyName))
            {
                return;
            }

            CropImage view = null;

            // The first child bound to the image decides the result. If that child is not a
            // CropImage, nothing is updated.
            foreach (var subview in this.widgetContent.Children)
            {
                if (subview.BindingContext == image)
                {
                    view = subview as CropImage;
                    break;
                }
            }

            if (view == null)
            {
                return;
            }

            AbsoluteLayout.SetLayoutBounds(view, image.LayoutBounds);
            // Flags set to None make the bounds absolute units, not proportions of the layout.
            AbsoluteLayout.SetLayoutFlags(view, AbsoluteLayoutFlags.None);
        }

        /// <summary>
        /// Re-attaches the subscriptions for a cached layout whose views already exist. It records
        /// each widget in subscribedWidgets so that RemoveHandlers can undo them later.
        /// </summary>
        private void AddHandlers()
        {
            foreach (var widget in this.context.Widgets)
            {
                if (widget != null)
                {
                    widget.Images.CollectionChanged += this.ImageCollectionChanged;
                    widget.VisibilityChanged += this.VisibilityChanged;
                    widget.ImagesReplaced += this.ImageReferenceChanged;
                    if (widget is VideoWidgetViewModel videoWidget)
                    {
                        videoWidget.SourceChanged += this.VideoSourceChanged;
                    }

                    this.subscribedWidgets.Add(widget);
                }
            }

            // Each image view's ImageViewModel gets its UpdateBounds handler back, matching what
            // BuildImageView added when the view was first built.
            if (this.widgetContent != null)
            {
                foreach (var view in this.widgetContent.Children)
                {
                    if (view is CropImage)
                    {
                        if (view.BindingContext is ImageViewModel image)
                        {
                            image.PropertyChanged += this.UpdateBounds;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Reverses the subscriptions listed in subscribedWidgets and on the current layout's image
        /// views. It does nothing while no layout exists.
        /// </summary>
        private void RemoveHandlers()
        {
            if (this.widgetContent != null)
            {
                foreach (var widget in this.subscribedWidgets)
                {
                    if (widget != null)
                    {
                        widget.Images.CollectionChanged -= this.ImageCollectionChanged;
                        widget.VisibilityChanged -= this.VisibilityChanged;
                        widget.ImagesReplaced -= this.ImageReferenceChanged;
                        if (widget is VideoWidgetViewModel videoWidget)
                        {
                            videoWidget.SourceChanged -= this.VideoSourceChanged;
                        }
                    }
                }

                // The list is cleared before the next page's subscriptions are recorded, so it
                // only ever describes the layout being shown.
                this.subscribedWidgets.Clear();
                foreach (var view in this.widgetContent.Children)
                {
                    if (view is CropImage)
                    {
                        if (view.BindingContext is ImageViewModel image)
                        {
                            image.PropertyChanged -= this.UpdateBounds;
                        }
                    }
                }

                // A null source stops and disposes the first video player in the layout and shows
                // the first fallback frame.
                this.VideoSourceChanged(this, null);
            }
        }

        /// <summary>
        /// Subscribes to the widget and appends its views to widgetContent. An image widget gets
        /// one CropImage per image, then a touch zone on top if it is functional. A video widget
        /// gets a VideoView followed by a fallback frame at the same bounds.
        /// </summary>
        private void BuildWidgetView(WidgetViewModel widget)
        {
            widget.VisibilityChanged += this.VisibilityChanged;
            this.subscribedWidgets.Add(widget);
            // Video widgets take no part in image collection or replacement events.
            if (!(widget is VideoWidgetViewModel))
            {
                widget.Images.CollectionChanged += this.ImageCollectionChanged;
                widget.ImagesReplaced += this.ImageReferenceChanged;

                foreach (var image in widget.Images)
                {
                    this.BuildImageView(image);
                }

                // The touch zone is added after the images, so it sits above them and receives the
                // gestures.
                var functionalWidget = widget as FunctionalWidgetViewModel;
                if (functionalWidget != null)
                {
                    this.BuildTouchZone(functionalWidget);
                }
            }
            else
            {
                var videoWidget = widget as VideoWidgetViewModel;
                videoWidget.SourceChanged += this.VideoSourceChanged;

                // The view is bound to the video widget so that RemoveItemsForWidget and
                // VisibilityChanged can find it.
                VideoView videoView = new VideoView { BindingContext = videoWidget };
                try
                {
                    var source = videoWidget.Source;
                    if (!string.IsNullOrEmpty(source))
                    {
                        // One LibVLC instance serves every player. If the source is empty, or
                        // the URI fails to parse, MediaPlayer stays null and the fallback frame
                        // stays visible.
                        libVLC = libVLC ?? new LibVLC();
                        var media = new Media(libVLC, new Uri(source));
                        videoView.MediaPlayer = new MediaPlayer(media);
                    }

                    // Play is skipped when no player was created. Any exception from creating the
                    // Uri, the media or the player is logged, and the view is still added.
                    videoView.BackgroundColor = Color.Black;
                    videoView.MediaPlayer?.Play();
                }
                catch (Exception ex)
                {
                    Logger.Log("Error starting video feed");
                    Logger.Log(ex);
                }

                // The position and size come straight from the widget's location and screen size,
                // in absolute units.
                var videoRect = new Rect(videoWidget.Widget.locationX, videoWidget.Widget.locationY, videoWidget.Widget.screenWidth, videoWidget.Widget.screenHeight);
                AbsoluteLayout.SetLayoutBounds(videoView, videoRect);
                AbsoluteLayout.SetLayoutFlags(videoView, AbsoluteLayoutFlags.None);
                this.widgetContent.Children.Add(videoView);

                // Shown in place of the video when there is no player. It is bound to the widget
                // so that it is removed along with the video view.
                var backupFrame = new Frame()
                {
                    BindingContext = videoWidget,
                    BackgroundColor = Color.Black,
                    Content = new Label()
                    {
                        Text = "No video available",
                        HorizontalOptions = LayoutOptions.Center,
                        VerticalOptions = LayoutOptions.Center,
                        TextColor = Color.White,
                    },
                };
                var frameRect = new Rectangle(videoWidget.Widget.locationX, videoWidget.Widget.locationY, videoWidget.Widget.screenWidth, videoWidget.Widget.screenHeight);
                AbsoluteLayout.SetLayoutBounds(backupFrame, frameRect);
                this.widgetContent.Children.Add(backupFrame);

                // The frame is hidden only when a player exists. An empty source or a failed start
                // leaves "No video available" visible.
                if (videoView.MediaPlayer != null)
                {
                    backupFrame.IsVisible = false;
                }
            }
        }

        /// <summary>
        /// Handles a video widget's SourceChanged event and is also called by RemoveHandlers with a
        /// null source. It acts on the first VideoView and the first Frame in the layout.
        /// </summary>
        private void VideoSourceChanged(object sender, string newSource)
        {
            VideoView videoView = null;
            Frame backupFrame = null;

            // The scan stops as soon as both have been found.
            foreach (var subview in this.widgetContent.Children)
            {
                if (videoView == null)
                {
                    videoView = subview as VideoView;
                }

                if (backupFrame == null)
                {
                    backupFrame = subview as Frame;
                }

                if (videoView != null && backupFrame != null)
                {
                    break;
                }
            }

            if (videoView != null)
            {
                // The player and its media are stopped and disposed in that order before the
                // reference is cleared. This releases the native LibVLC resources.
                videoView.MediaPlayer?.Stop();
                videoView.MediaPlayer?.Media?.ClearSlaves();
                videoView.MediaPlayer?.Media?.Dispose();
                videoView.MediaPlayer?.Dispose();
                videoView.MediaPlayer = null;

                // A non-empty source gets a fresh VideoView; an empty one leaves the old view
                // without a player.
                if (!string.IsNullOrEmpty(newSource))
                {
                    // Inserting the new view at the old index keeps the video below any views that
                    // were added after it.
                    var position = this.widgetContent.Children.IndexOf(videoView);
                    this.widgetContent.Children.Remove(videoView);

                    VideoView newVideoView = new VideoView { BindingContext = videoView.BindingContext };
                    newVideoView.BackgroundColor = Color.Black;
                    // The bounds are copied from the old view's current rendered position and
                    // size, not from the widget's settings.
                    var rect = new Rect(videoView.X, videoView.Y, videoView.Width, videoView.Height);
                    AbsoluteLayout.SetLayoutBounds(newVideoView, rect);
                    AbsoluteLayout.SetLayoutFlags(newVideoView, AbsoluteLayoutFlags.None);

                    // The new view takes over the old view's visibility, so a hidden video stays
                    // hidden.
                    newVideoView.IsVisible = videoView.IsVisible;
                    this.widgetContent.Children.Insert(position, newVideoView);
                    try
                    {
                        libVLC = libVLC ?? new LibVLC();
                        var media = new Media(libVLC, new Uri(newSource));

                        newVideoView.MediaPlayer = new MediaPlayer(media);
                        newVideoView.MediaPlayer.Play();
                    }
                    catch (Exception ex)
                    {
                        Logger.Log("Error starting video feed (source changed)");
                        Logger.Log(ex);
                    }
                }
            }

            // The fallback frame is shown exactly when the new source is null or empty.
            if (backupFrame != null)
            {
                if (string.IsNullOrEmpty(newSource))
                {
                    backupFrame.IsVisible = true;
                }
                else
                {
                    backupFrame.IsVisible = false;
                }
            }
        }

        /// <summary>
        /// Appends a CropImage for the image, or inserts it at the given child index to keep its
        /// stacking order. Parent must be non-null, because its IsDisplayed sets the initial
        /// visibility.
        /// </summary>
        private void BuildImageView(ImageViewModel widgetImage, int? position = null)
        {
            // The subscription is made before the view exists. UpdateBounds finds the view by its
            // binding context, so later bound changes move it.
            widgetImage.PropertyChanged += this.UpdateBounds;

            // With the BindingContext set to the ImageViewModel, the paths below resolve against
            // that image.
            var image = new CropImage() { BindingContext = widgetImage, IsVisible = widgetImage.Parent.IsDisplayed };
            image.SetBinding(
                CropImage.SourceProperty,
                "Source");
            image.SetBinding(
                CropImage.CropProperty,
                "IsCrop");
            image.SetBinding(
                CropImage.DirectionProperty,
                "CropDirection");
            // Opacity is copied once and not bound, so later changes to it do not reach the view.
            image.Opacity = widgetImage.Opacity;

            AbsoluteLayout.SetLayoutBounds(image, widgetImage.LayoutBounds);
            AbsoluteLayout.SetLayoutFlags(image, AbsoluteLayoutFlags.None);

            // ImageReferenceChanged passes a position; every other caller appends.
            if (position != null)
            {
                this.widgetContent.Children.Insert((int)position, image);
            }
            else
            {
                this.widgetContent.Children.Add(image);
            }
        }

        /// <summary>
        /// Adds a transparent gesture button over the widget's touch area. Its down, up and panning
        /// commands are bound to the widget view model.
        /// </summary>
        private void BuildTouchZone(FunctionalWidgetViewModel funcWidget)
        {
            // A widget with empty touch-zone bounds gets no button, so it cannot be touched.
            if (funcWidget.TouchZoneBounds.IsEmpty)
            {
                return;
            }

            // The button is bound to the widget itself. RemoveItemsForWidget and VisibilityChanged
            // rely on this binding to find it.
            var touchZone = new MR.Gestures.Button { BindingContext = funcWidget, BackgroundColor = Color.Transparent, IsVisible = funcWidget.IsDisplayed };
            touchZone.SetBinding(
                MR.Gestures.Button.DownCommandProperty,
                "DownCommand");
            touchZone.SetBinding(
                MR.Gestures.Button.UpCommandProperty,
                "UpCommand");
            touchZone.SetBinding(
                MR.Gestures.Button.PanningCommandProperty,
                "PanningCommand");
            AbsoluteLayout.SetLayoutBounds(touchZone, funcWidget.TouchZoneBounds);
            AbsoluteLayout.SetLayoutFlags(touchZone, AbsoluteLayoutFlags.None);
            this.widgetContent.Children.Add(touchZone);
        }
    }
}
