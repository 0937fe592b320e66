/*
 * Drives a slider-style graph widget whose handle image splits a track between a fill image and an
 * empty image. The split follows an integer value between the widget's minValue and maxValue. A
 * touch or pan becomes a value, and AnimateGraph either applies it at once or hands it to the
 * UpdatePage loop, which steps Value toward goalValue. Every Value change reruns the handle and
 * crop layout. Drag values are queued as MoveLocation messages under SendingLock and flushed by
 * SendLater, while press and release send MoveEnd messages. Values from coach commands drive the
 * same animation path.
 */
using SoldeVo;
using IxlaRo;
using IxlaRo.MessagingStack;
using IxsaTec.Helpers;
using MR.Gestures;
using Prism.Commands;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Xamarin.Forms;
using Image = SoldeVo.Image;

namespace MivaZo.ComponentViewModels.Widgets
{
    public class GraphWidgetViewModel : FunctionalWidgetViewModel
    {
        /// <summary>
        /// Each UpdatePage step waits UpdatePeriod / 5 + 1 ms; with an UpdatePeriod of 100 that is
        /// 21 ms, and the + 1 keeps the wait above zero when UpdatePeriod is below 5.
        /// </summary>
        private static readonly int UpdatePeriodDivisor = 5;

        /// <summary>
        /// Maps a fill direction to the opposite one (0 and 2 swap, 1 and 3 swap), so the empty
        /// image is cropped from the side facing the fill image.
        /// </summary>
        private readonly Dictionary<int, int> emptyDirectionLookup = new Dictionary<int, int>
        {
            { 0, 2 },
            { 3, 1 },
            { 2, 0 },
            { 1, 3 },
        };

        /// <summary>
        /// Target that UpdatePage moves Value toward; AnimateGraph overwrites it even while the
        /// loop runs, and the loop picks up the new target on its next pass.
        /// </summary>
        private int goalValue;
        private GraphWidget graphWidget;
        /// <summary>
        /// Slot positions in Images, matching the order UpdateWidgetState adds them: empty 0, fill
        /// 1, handle 2.
        /// </summary>
        private int fillImageIndex = 1;
        private int handleImageIndex = 2;
        private int emptyImageIndex = 0;

        #region Send Handling
        private CustomTimer SendTimer;
        /// <summary>
        /// Pending outgoing messages, guarded by SendingLock; SendValueUpdate keeps only the newest
        /// value in slot 0, and OnUp appends its MoveEnd behind it.
        /// </summary>
        private List<Message> MessagesToBeSent;
        private Object SendingLock;
        private int SendDelay = 500;

        /// <summary>
        /// True while the UpdatePage loop is running, so AnimateGraph starts no second loop.
        /// </summary>
        private bool updating;
        private int value;
        #endregion

        public GraphWidgetViewModel(GraphWidget widget, int lockoutTimer) : base(widget)
        {
            graphWidget = widget;
            this.PanningCommand = new DelegateCommand<PanEventArgs>(OnPanning);

            // Only a positive lockoutTimer replaces RequestStateTimerDuration; zero or a negative
            // value keeps the inherited duration.
            if (lockoutTimer > 0)
            {
                RequestStateTimerDuration = lockoutTimer;
            }

            SendingLock = new object();
            MessagesToBeSent = new List<Message>();

            // SendTimer is created with SendDelay (500) and SendLater as its callback;
            // SendValueUpdate starts it, and OnUp checks Running to decide whether to queue or
            // send.
            SendTimer = new CustomTimer(SendDelay, SendLater);
        }

        public int Value
        {
            get { return value; }
            set
            {
                // UpdateHandlePosition runs on every set, even when SetProperty finds the value
                // unchanged, so assigning the same value lays out the handle and crops again.
                this.SetProperty(ref this.value, value, "Value");
                UpdateHandlePosition(this.value);
            }
        }

        public DelegateCommand<PanEventArgs> PanningCommand { get; private set; }

        #region Graph Images
        /// <summary>
        /// Each state image is taken from the first entry in the widget's Images list that defines
        /// it, and is null when none does; the other image properties below work the same way.
        /// </summary>
        public Image FillOnImage
        {
            get
            {
                var image = this.graphWidget.Images.FirstOrDefault(ci => ci.FillOn != null);
                return image?.FillOn;
            }
        }

        public Image FillOffImage
        {
            get
            {
                var image = this.graphWidget.Images.FirstOrDefault(ci => ci.FillOff != null);
                return image?.FillOff;
            }
        }

        public Image EmptyOnImage
        {
            get
            {
                var image = this.graphWidget.Images.FirstOrDefault(ci => ci.EmptyOn != null);
                return image?.EmptyOn;
            }
        }

        public Image EmptyOffImage
        {
            get
            {
                var image = this.graphWidget.Images.FirstOrDefault(ci => ci.EmptyOff != null);
                return image?.EmptyOff;
            }
        }

        public Image HandleOnImage
        {
            get
            {
                var image = this.graphWidget.Images.FirstOrDefault(ci => ci.HandleOn != null);
                return image?.HandleOn;
            }
        }

        public Image HandleOffImage
        {
            get
            {
                var image = this.graphWidget.Images.FirstOrDefault(ci => ci.HandleOff != null);
                return image?.HandleOff;
            }
        }

        public Image HandlePressedImage
        {
            get
            {
                var image = this.graphWidget.Images.FirstOrDefault(ci => ci.HandlePressed != null);
                return image?.HandlePressed;
            }
        }

        public Image HandleFaultImage
        {
            get
            {
                var image = this.graphWidget.Images.FirstOrDefault(ci => ci.HandleFault != null);
                return image?.HandleFault;
            }
        }
        #endregion

        public ImageViewModel HandleDown { get; set; }

        public bool HandleTouched { get; set; }

        #region Moves, Taps, and Commands
        /// <summary>
        /// Also shifts the coordinates of every state image in the widget definition, because
        /// UpdateHandlePosition(int) builds its track rectangle from the fill image's X and Y; each
        /// image is null-checked because a widget may define only some states.
        /// </summary>
        public override void RelocateComponents(double xMovement, double yMovement)
        {
            base.RelocateComponents(xMovement, yMovement);

            if (this.HandleOffImage != null)
            {
                this.HandleOffImage.X += xMovement;
                this.HandleOffImage.Y += yMovement;
            }

            if (this.HandleFaultImage != null)
            {
                this.HandleFaultImage.X += xMovement;
                this.HandleFaultImage.Y += yMovement;
            }

            if (this.HandlePressedImage != null)
            {
                this.HandlePressedImage.X += xMovement;
                this.HandlePressedImage.Y += yMovement;
            }

            if (this.HandleOnImage != null)
            {
                this.HandleOnImage.X += xMovement;
                this.HandleOnImage.Y += yMovement;
            }

            if (this.EmptyOffImage != null)
            {
                this.EmptyOffImage.X += xMovement;
                this.EmptyOffImage.Y += yMovement;
            }

            if (this.EmptyOnImage != null)
            {
                this.EmptyOnImage.X += xMovement;
                this.EmptyOnImage.Y += yMovement;
            }

            if (this.FillOffImage != null)
            {
                this.FillOffImage.X += xMovement;
                this.FillOffImage.Y += yMovement;
            }

            if (this.FillOnImage != null)
            {
                this.FillOnImage.X += xMovement;
                this.FillOnImage.Y += yMovement;
            }
        }

        public override void UpdateWidgetState()
        {
            base.UpdateWidgetState();

            // The first call builds the three view models in the order empty, fill, handle, which
            // the index fields rely on. Empty and fill get opposite crop directions through
            // emptyDirectionLookup; for example, direction 0 crops the fill with 0 and the empty
            // image with 2.
            if (Images.Count() == 0)
            {
                Images.Add(new ImageViewModel(EmptyOffImage, this) { IsCrop = true, CropDirection = emptyDirectionLookup[graphWidget.direction] });
                Images.Add(new ImageViewModel(FillOffImage, this) { IsCrop = true, CropDirection = graphWidget.direction });
                Images.Add(new ImageViewModel(HandleOffImage, this) { IsHandle = true, IsCrop = true });
            }
            else
            {
                Image EmptyImage = null;
                Image FillImage = null;
                Image HandleImage = null;

                // Precedence is pressed, then on, then fault, then off. The pressed and fault
                // states change only the handle, so empty and fill keep whatever image they last
                // had.
                if (IsPressed)
                {
                    HandleImage = this.HandlePressedImage;
                }
                else if (IsOn)
                {
                    EmptyImage = this.EmptyOnImage;
                    FillImage = this.FillOnImage;
                    HandleImage = this.HandleOnImage;
                }
                else if (IsFault)
                {
                    HandleImage = this.HandleFaultImage;
                }
                else
                {
                    EmptyImage = this.EmptyOffImage;
                    FillImage = this.FillOffImage;
                    HandleImage = this.HandleOffImage;
                }

                // A state without a defined image leaves that slot's current image in place.
                if (EmptyImage != null)
                {
                    Images[emptyImageIndex].Image = EmptyImage;
                }

                if (FillImage != null)
                {
                    Images[fillImageIndex].Image = FillImage;
                }

                if (HandleImage != null)
                {
                    Images[handleImageIndex].Image = HandleImage;
                }
            }
        }

        public override void OnDown(DownUpEventArgs args)
        {
            base.OnDown(args);

            // Remembers the handle for the layout code and records whether the press landed on it;
            // the MoveEnd command is sent right away, not through the send queue.
            var handle = Images.FirstOrDefault(i => i.IsHandle);

            if (handle != null)
            {
                HandleDown = handle;
                HandleTouched = false;
                if (args.Touches != null && args.Touches.Length > 0)
                {
                    HandleTouched = DetermineHandleTouched(args.ViewPosition, args.Touches[0]);
                }

                Message m = CreateCommand(true, 0, ActionCommand.Action.MoveEnd);
                SendCommand(m);

                // A press off the handle jumps the value to the touch point; a press on the handle
                // leaves the value for OnPanning to change.
                if (!HandleTouched && args.Touches != null && args.Touches.Length > 0)
                {
                    this.UpdateValue(args.ViewPosition, args.Touches[0]);
                }
            }
        }

        public override void OnUp(DownUpEventArgs args)
        {
            base.OnUp(args);
            var message = CreateCommand(false, 0, ActionCommand.Action.MoveEnd);
            // While SendTimer runs, a MoveLocation may still be queued, so the MoveEnd is appended
            // behind it to keep the order; otherwise it is sent at once.
            if (SendTimer.Running)
            {
                lock (SendingLock)
                {
                    MessagesToBeSent.Add(message);
                }
            }
            else
            {
                SendCommand(message);
            }
        }

        public override void OnTapped(bool newOnOffState)
        {
            // Toggling is allowed only when a handle exists, tapToggle is 1 and the last OnDown
            // hit the handle; any other tap only turns the widget on and never off.
            if (Images.FirstOrDefault(i => i.IsHandle) != null &&
                graphWidget.tapToggle == 1 &&
                HandleTouched)
            {
                IsOn = newOnOffState;
            }
            else
            {
                if (!this.IsOn) IsOn = true;
            }
        }

        public override void ParseCoachCommand(ActionCommand command)
        {
            base.ParseCoachCommand(command);
            // While IgnoreUpdates is set, the coach's value does not move the graph.
            if (!IgnoreUpdates)
            {
                AnimateGraph(command.Value);
            }
        }
        #endregion

        #region Private Methods and Events
        public void AnimateGraph(int value)
        {
            goalValue = value;

            // A zero or negative animationSpeed or UpdatePeriod disables animation, and the value
            // is applied in one step; otherwise a running loop just adopts the new goalValue.
            if (graphWidget.animationSpeed < 1 || Parent.Page.UpdatePeriod < 1)
            {
                Value = value;
            }
            else
            {
                if (!updating)
                {
                    //start the update loop
                    UpdatePage();
                }
            }
        }

        private void OnPanning(PanEventArgs args)
        {
            //when panning ignore value of tappedTimer so Handle can be held
            TappedTimer.Reset();
            // Each pan event turns the widget on and converts the first touch into a new value.
            IsOn = true;
            if (args != null && args.Touches != null && args.Touches.Length > 0)
            {
                UpdateValue(args.ViewPosition, args.Touches[0]);
            }
        }

        /// <summary>
        /// Edges are inclusive. The handle box comes from HandleDown, so OnDown sets HandleDown
        /// before calling this.
        /// </summary>
        private bool DetermineHandleTouched(Rectangle position, Point touchPoint)
        {
            double handleLeft = HandleDown.XPosition;
            double handleRight = handleLeft + HandleDown.Width;
            double handleTop = HandleDown.YPosition;
            double handleBottom = handleTop + HandleDown.Height;

            //need overall position in order to make X and Y values relative to screen and not the other images
            double touchX = touchPoint.X + position.Left;
            double touchY = touchPoint.Y + position.Top;

            return (touchX >= handleLeft && touchX <= handleRight && touchY >= handleTop && touchY <= handleBottom);
        }

        /// <summary>
        /// Lays out handle, fill and empty for a point given relative to the track rectangle; the
        /// fill boundary sits at the handle's leading edge. Example, direction 0, track width 200,
        /// handle width 20, touch X 50: handleX = Left + 40, the fill is 40 wide and the empty part
        /// is 160 wide starting at handleX. At touch X 200 the handle would pass Right, so it is
        /// pinned at Right - 20 and the fill takes the full 200.
        /// </summary>
        private void UpdateHandlePosition(Rectangle position, Point touchPoint)
        {
            ImageViewModel fillImage = GetFillImage();
            ImageViewModel emptyImage = GetEmptyImage();
            switch (graphWidget.direction)
            {
                case 0:
                case 2:

                    double handleX = (position.Left + touchPoint.X) - (HandleDown.Width / 2);
                    double cropX = touchPoint.X - (HandleDown.Width / 2);

                    //if right side of slider is beyond the right of the graph
                    if (handleX + HandleDown.Width > position.Right)
                    {
                        handleX = position.Right - HandleDown.Width;
                        cropX = position.Width;
                    }
                    //else if left side beyond left of the graph
                    else if(handleX < position.Left)
                    {
                        handleX = position.Left;
                        cropX = 0;
                    }

                    HandleDown.XPosition = handleX;
                    // Widths come from the source fill image, so the fill and empty widths always
                    // add up to that image's width.
                    double width = fillImage.Image.Width;

                    // Direction 2 fills from the right, with the fill starting at the handle and
                    // the empty part covering the left; direction 0 is the mirror of this.
                    if(graphWidget.direction == 2)
                    {
                        fillImage.Width = width - cropX;
                        fillImage.XPosition = handleX;
                        emptyImage.Width = cropX;
                    }
                    else
                    {
                        fillImage.Width = cropX;
                        emptyImage.Width = width - cropX;
                        emptyImage.XPosition = handleX;
                    }

                    break;
                case 1:
                case 3:

                    double handleY = (position.Top + touchPoint.Y) - (HandleDown.Height / 2);
                    double cropY = touchPoint.Y - (HandleDown.Height / 2);

                    //if bottom of slider is beyond the bottom of the graph
                    if (handleY + HandleDown.Height > position.Bottom)
                    {
                        handleY = position.Bottom - HandleDown.Height;
                        cropY = position.Height;
                    }
                    //else if top side beyond top of the graph
                    else if (handleY < position.Top)
                    {
                        handleY = position.Top;
                        cropY = 0;
                    }

                    HandleDown.YPosition = handleY;
                    double height = fillImage.Image.Height;

                    // Direction 1 fills from the bottom, with the fill starting at the handle;
                    // direction 3 fills from the top.
                    if (graphWidget.direction == 1)
                    {
                        fillImage.Height = height - cropY;
                        fillImage.YPosition = handleY;
                        emptyImage.Height = cropY;
                    }
                    else
                    {
                        fillImage.Height = cropY;
                        emptyImage.Height = height - cropY;
                        emptyImage.YPosition = handleY;
                    }

                    break;
            }
        }

        /// <summary>
        /// Converts a value into a point on the fill image's track and passes it to the rectangle
        /// overload. Out-of-range values are clamped, and a range below 1 (max not above min)
        /// leaves the layout untouched. Example, direction 1, min 0, max 50, height 100, value 35:
        /// crossUpY = 100 - 70 = 30, so the handle is centred 30 units below the top.
        /// </summary>
        private void UpdateHandlePosition(int value)
        {
            // Reselects the handle, so layout also works when no press has set HandleDown.
            HandleDown = Images.FirstOrDefault(i => i.IsHandle);

            var range = graphWidget.maxValue - graphWidget.minValue;
            if (range < 1)
            {
                return;
            }
            
            if (value > graphWidget.maxValue)
            {
                value = graphWidget.maxValue;
            }
            else if (value < graphWidget.minValue)
            {
                value = graphWidget.minValue;
            }

            ImageViewModel fillImage = GetFillImage();
            Rectangle pos = new Rectangle(fillImage.Image.X, fillImage.Image.Y, fillImage.Image.Width, fillImage.Image.Height);
            switch (graphWidget.direction)
            {
                case 2:

                    double leverX = value - graphWidget.minValue;
                    double crossRightX = pos.Width - ((pos.Width * leverX) / range);
                    UpdateHandlePosition(pos, new Point(crossRightX, 0));

                    break;

                case 0:

                    double crossLeftX = (pos.Width * (value - graphWidget.minValue)) / range;
                    UpdateHandlePosition(pos, new Point(crossLeftX, 0));

                    break;

                case 1:

                    double leverY = value - graphWidget.minValue;
                    double crossUpY = pos.Height - ((pos.Height * leverY) / range);
                    UpdateHandlePosition(pos, new Point(0, crossUpY));

                    break;

                case 3:

                    double crossDownY = (pos.Height * (value - graphWidget.minValue)) / range;
                    UpdateHandlePosition(pos, new Point(0, crossDownY));

                    break;
            }
        }

        /// <summary>
        /// Inverse of UpdateHandlePosition(int): maps the touch along the track to the range
        /// minValue to maxValue, clamps it, then animates locally and queues the value for sending.
        /// Example, direction 0, min 0, max 100, width 200, touch X 50: 0 + 50 * 100 / 200 = 25.
        /// Convert.ToInt32 rounds to the nearest integer, and halves go to the even neighbour.
        /// </summary>
        private void UpdateValue(Rectangle position, Point touchPoint)
        {
            var range = graphWidget.maxValue - graphWidget.minValue;
            var calculatedValue = 0.0;
            switch (graphWidget.direction)
            {
                case 2:

                    var crossRightX = position.Width - touchPoint.X;
                    calculatedValue = graphWidget.minValue + (crossRightX * range) / position.Width;
                    break;


                case 0:

                    calculatedValue = graphWidget.minValue + (touchPoint.X * range) / position.Width;
                    break;


                case 1:

                    var crossUpY = position.Height - touchPoint.Y;
                    calculatedValue = graphWidget.minValue + (crossUpY * range) / position.Height;
                    break;


                case 3:

                    calculatedValue = graphWidget.minValue + (touchPoint.Y * range) / position.Height;
                    break;
            }

            if (calculatedValue > graphWidget.maxValue)
            {
                calculatedValue = graphWidget.maxValue;
            }
            else if (calculatedValue < graphWidget.minValue)
            {
                calculatedValue = graphWidget.minValue;
            }

            AnimateGraph(Convert.ToInt32(calculatedValue));

            // Sent through SendValueUpdate so that rapid drags replace each other in the queue
            // instead of each being sent.
            var message = CreateCommand(true, Convert.ToInt32(calculatedValue), ActionCommand.Action.MoveLocation);
            SendValueUpdate(message);
        }
        #endregion

        #region Background Tasks
        private void SendLater()
        {
            // Sends on a thread-pool thread while holding SendingLock, so SendValueUpdate and OnUp
            // wait until the batch is out. When two or more messages are queued, each send is
            // followed by a 200 ms pause, which spaces a location from the MoveEnd behind it.
            ThreadPool.QueueUserWorkItem(o =>
            {
                lock (SendingLock)
                {
                    foreach (var message in MessagesToBeSent)
                    {
                        SendCommand(message);
                        if (MessagesToBeSent.Count>1) Thread.Sleep(200);
                    }
                    MessagesToBeSent.Clear();
                }
            });
        }

        private void SendValueUpdate(Message message)
        {
            lock (SendingLock)
            {
                // Only the newest location is kept: an empty queue gets the message appended, and
                // otherwise slot 0 is overwritten.
                if (MessagesToBeSent.Count() == 0)
                {
                    MessagesToBeSent.Add(message);
                }
                else
                {
                    MessagesToBeSent[0] = message;
                }
            }

            if (!SendTimer.Running)
            {
                SendTimer.Start();
            }
        }
        #endregion

        /// <summary>
        /// Positional lookups that assume the three-slot layout from UpdateWidgetState already
        /// exists.
        /// </summary>
        private ImageViewModel GetFillImage()
        {
            return Images.ElementAt(fillImageIndex);
        }

        private ImageViewModel GetEmptyImage()
        {
            return Images.ElementAt(emptyImageIndex);
        }

        /// <summary>
        /// Async void loop that moves Value toward goalValue, reading goalValue again on each pass.
        /// Each step is speed percent of the remaining distance plus 1, capped at the distance, so
        /// every pass makes progress and the last one lands exactly. Example, speed 20, Value 0,
        /// goal 100: a jump of 21 gives 21; then 0.2 * 79 + 1 = 16.8, rounded to 17, gives 38.
        /// </summary>
        private async void UpdatePage()
        {
            double speed = Convert.ToDouble(graphWidget.animationSpeed);

            while (Value != goalValue)
            {
                double jump = (((speed / 100) * Math.Abs(Value - goalValue)) + 1);
                updating = true;

                double actualJump = 0;
                int dif = Math.Abs(this.Value - goalValue);
                if (dif < jump || jump == 0)
                {
                    actualJump = dif;
                }
                else
                {
                    actualJump = jump;
                }

                actualJump *= Value < goalValue ? 1 : -1;

                Value += Convert.ToInt32(actualJump);
                // Without a page, the loop does not wait between steps.
                if (Parent.Page != null)
                {
                    await Task.Delay((Parent.Page.UpdatePeriod / UpdatePeriodDivisor) + 1);
                }
            }

            updating = false;
        }
    }
}
