/*
 * Runs a touch button widget. Configure sorts the button's action number into one of several
 * kinds: page jump, JCmd, ACAM, group-sync or plain write. Touch down and up then either navigate,
 * toggle configuration visibility, or send pressed and released commands through a DelayQueue.
 * ProcessQueuedMessage sends each queued message and adds or removes the widget's heartbeat with
 * the communication center. A hold switch counts as pressed for the whole life of the view model:
 * Configure sends one pressed command and starts a heartbeat that reschedules itself until
 * CancelTimer cancels Source. ACAM buttons on a page act like radio buttons through their forced
 * on/off flags.
 */
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using SolreDor;
using SoldeVo;
using SoldeVo.Enums;
using IxlaRo;
using IxlaRo.MessagingStack;
using IxsaTec.Settings;
using MivaZo.Helpers;
using MR.Gestures;
using Xamarin.Forms;

namespace MivaZo.ComponentViewModels.Widgets
{
    public class ButtonWidgetViewModel : FunctionalWidgetViewModel
    {
        #region Fields

        /// <summary>
        /// Lower bound of the inclusive range of actionOrPage values that mark an ACAM button; the
        /// upper bound is ACAMActionEnd.
        /// </summary>
        public static int ACAMActionStart = 65489;
        /// <summary>
        /// Slots in Images: the state image goes at index 0 and the overlay at index 1, inserted in
        /// that order when the list is empty.
        /// </summary>
        private int stateImageIndex;
        private int overlayImageIndex = 1;
        /// <summary>
        /// Seconds between hold-switch heartbeats, converted with TimeSpan.FromSeconds each time
        /// StartHeartBeat schedules one.
        /// </summary>
        private int heartBeatInterval = 60;
        private const int ACAMActionEnd = 65503;
        /// <summary>
        /// Milliseconds the DelayQueue waits before it hands a queued press or release message to
        /// ProcessQueuedMessage.
        /// </summary>
        public static readonly int MessageDelayTimeMS = 100;
        private ButtonWidget buttonWidget;
        private bool isPageJump;
        /// <summary>
        /// Set by every OnDown and cleared by the first OnUp that gets past the actor and ACAM
        /// check, so a release with no matching press sends nothing.
        /// </summary>
        private bool isPressing;
        private DelayQueue<ButtonQueueMessage> delayQueue;
        private bool isJCmd;

        #endregion Fields

        public bool IsAcam { get; private set; }

        public ButtonWidgetViewModel(ButtonWidget widget) : base(widget)
        {
            this.buttonWidget = widget;
            Configure();
        }

        /// <summary>
        /// With configure false, Configure does not run, so the action flags keep their default
        /// false values and no delay queue or heartbeat is created.
        /// </summary>
        public ButtonWidgetViewModel(ButtonWidget widget, bool configure) : base(widget)
        {
            this.buttonWidget = widget;
            if (configure)
            {
                Configure();
            }
        }

        private void Configure()
        {
            delayQueue = new DelayQueue<ButtonQueueMessage>(MessageDelayTimeMS);
            delayQueue.ProcessItem += ProcessQueuedMessage;
            // Each range is inclusive at both ends, because !(x > End) is x <= End; for ACAM,
            // 65489 and 65503 both match and 65504 does not.
            isJCmd = (buttonWidget.actionOrPage >= GlobalConfig.JCMDPressedStart) && !(buttonWidget.actionOrPage > GlobalConfig.JCMDPressedEnd);
            IsAcam = (buttonWidget.actionOrPage >= ACAMActionStart) && !(buttonWidget.actionOrPage > ACAMActionEnd);
            bool isCompass = (buttonWidget.actionOrPage >= SoldeVo.Page.GroupSyncActionStart) && !(buttonWidget.actionOrPage > SoldeVo.Page.GroupSyncActionEnd);
            // A page jump is any positive action number outside the JCmd, ACAM and group-sync
            // ranges that is not the configuration page id; zero or below never jumps.
            isPageJump = (buttonWidget.actionOrPage > 0) && !isJCmd && !IsAcam && !isCompass && !(buttonWidget.actionOrPage == GlobalConfig.ConfigurationPageId);
            // A hold switch is held on for as long as the view model lives. It sends one heartbeat
            // now, which starts its heartbeat loop, and sends a pressed command once at
            // construction. Source must exist before StartHeartBeat reads its token.
            if (IsHoldSwitch)
            {
                Source = new CancellationTokenSource();
                HeartBeat();
                var message = CreateCommand(true);
                SendCommand(message);
            }
        }

        /// <summary>
        /// A hold switch always reports pressed and ignores writes, so UpdateWidgetState keeps
        /// choosing the pressed image for it.
        /// </summary>
        public override bool IsPressed
        {
            get
            {
                return IsHoldSwitch || base.IsPressed;
            }
            set
            {
                if (IsHoldSwitch)
                {
                    return;
                }
                base.IsPressed = value;
            }
        }

        public bool IsHoldSwitch => buttonWidget.holdSwitch == 1;

        /// <summary>
        /// Read again each time a heartbeat is scheduled, so a change takes effect from the next
        /// delay.
        /// </summary>
        public int HeartBeatInterval
        {
            get { return heartBeatInterval; }
            set
            {
                if (heartBeatInterval != value)
                {
                    heartBeatInterval = value;
                }
            }
        }

        /// <summary>
        /// Cancels the hold-switch heartbeat loop; Configure creates it only for hold switches.
        /// </summary>
        public CancellationTokenSource Source { get; set; }

        // Image Properties

        public SoldeVo.Image FaultImage => buttonWidget.Images.FirstOrDefault(ci => ci.Fault != null)?.Fault;

        /// <summary>
        /// Like FaultImage above, each image property scans Images on every read and returns that
        /// slot from the first entry that has it set, or null if none does.
        /// </summary>
        public SoldeVo.Image OnImage => buttonWidget.Images.FirstOrDefault(ci => ci.On != null)?.On;

        public SoldeVo.Image OffImage => buttonWidget.Images.FirstOrDefault(ci => ci.Off != null)?.Off;

        public SoldeVo.Image PressedImage => buttonWidget.Images.FirstOrDefault(ci => ci.Pressed != null)?.Pressed;

        public SoldeVo.Image OverlayImage => buttonWidget.Images.FirstOrDefault(ci => ci.Overlay != null)?.Overlay;

        /// <summary>
        /// The state and overlay images are moved in place by the same offset as the base
        /// components; the null checks skip slots this button lacks.
        /// </summary>
        public override void RelocateComponents(double xMovement , double yMovement)
        {
            base.RelocateComponents(xMovement , yMovement);
            if (PressedImage != null)
            {
                PressedImage.X += xMovement;
                PressedImage.Y += yMovement;
            }

            if (OnImage != null)
            {
                OnImage.X += xMovement;
                OnImage.Y += yMovement;
            }

            if (FaultImage != null)
            {
                FaultImage.X += xMovement;
                FaultImage.Y += yMovement;
            }

            if (OffImage != null)
            {
                OffImage.X += xMovement;
                OffImage.Y += yMovement;
            }

            if (OverlayImage != null)
            {
                OverlayImage.X += xMovement;
                OverlayImage.Y += yMovement;
            }
        }

        // Functional Methods

        public override void UpdateWidgetState()
        {
            // The state image is chosen by priority: pressed, then on, then fault, then off. A
            // configuration widget instead shows On or Off according to the page's visibility flag
            // for Widget.visible.
            SoldeVo.Image image = null;

            if (!IsConfigurationWidget)
            {
                //Check whether the current image is supposed to be pressed, on, off or fault
                if (IsPressed)
                {
                    image = PressedImage;
                }
                else if (IsOn)
                {
                    image = OnImage;
                }
                else if (IsFault)
                {
                    image = FaultImage;
                }
                else
                {
                    image = OffImage;
                }
            }
            else if (PageViewViewModel.GetWidgetVisibility(Widget.visible, false))
            {
                image = OnImage;
            }
            else
            {
                image = OffImage;
            }

            //Check if the buttonimage array is already populated, if not, just create a new one and add it in
            if (Images.Count() == 0)
            {
                // The first call inserts both slots, even if an image is null. Later calls replace
                // only the state image, and only with a non-null one, so a missing image leaves
                // the previous one showing.
                Images.Insert(stateImageIndex, new ImageViewModel(image, this));
                Images.Insert(overlayImageIndex, new ImageViewModel(OverlayImage, this));
            }
            else if (image != null)
            {
                Images[stateImageIndex].Image = image;
            }
        }

        public override void OnUp(DownUpEventArgs args)
        {
            // Actors and ACAM buttons only clear the pressed look on release; they return before
            // isPressing is cleared and send no release command.
            if (Widget.GroupSyncType() == GroupSyncTypeEnum.Actor || IsAcam)
            {
                IsPressed = false;
                return;
            }

            if (!isPressing)
            {
                return;
            }

            isPressing = false;

            // Hold switches, page jumps and configuration widgets act only on touch down, so
            // release skips base.OnUp, including its tap timing and state-request timer.
            if (IsHoldSwitch || isPageJump || IsConfigurationWidget)
            {
                return;
            }

            base.OnUp(args);

            var commandAction = isJCmd ? ActionCommand.Action.JCmd : ActionCommand.Action.Write;

            var message = CreateCommand(false, 0, commandAction);

            // The release goes through the same delay queue as the press, so it is sent after it;
            // RemoveHeartbeat stops the heartbeat that the press started.
            this.delayQueue.Enqueue(
                new ButtonQueueMessage()
                {
                    AddHeartbeat = false,
                    RemoveHeartbeat = true,
                    MessageToSend = message
                });
        }

        private void ProcessQueuedMessage(object caller , System.EventArgs args)
        {
            if (!(args is ButtonQueueMessage data))
            {
                return;
            }

            // The heartbeat is added only when SendCommand really passed the message down, but it
            // is removed whether or not the send succeeded.
            var sent = SendCommand(data.MessageToSend);
            if (sent && data.AddHeartbeat)
            {
                CommunicationCenter.GetInstance().AddHeartbeat(this.Widget.Id);
            }

            if (data.RemoveHeartbeat)
            {
                CommunicationCenter.RemoveHeartbeat(Widget.Id);
            }
        }

        public override void OnDown(DownUpEventArgs args)
        {
            isPressing = true;

            // An actor in a sync group lets the group react to the press and sends no command of
            // its own here.
            if (syncGroupViewModel != null && Widget.GroupSyncType() == GroupSyncTypeEnum.Actor)
            {
                base.OnDown(args);
                syncGroupViewModel.ActorPressed(this);
                return;
            }
            else if (IsHoldSwitch)
            {
                return;
            }
            else if (isPageJump)
            {
                // Jumping to the page already shown does nothing; IsBusy then blocks repeated taps
                // while navigation is pending, and the buzzer sounds only when a jump starts.
                if (Parent?.Page?.PageNumber == buttonWidget.actionOrPage)
                {
                    return;
                }

                if (!Parent.IsBusy)
                {
                    if (buttonWidget.buzzerDefine > -1)
                    {
                        Parent.Sound?.PlayBuzzer(buttonWidget.buzzerDefine);
                    }

                    Parent.IsBusy = true;
                    Parent.NavigateToPage(buttonWidget.actionOrPage);
                }
                return;
            }
            else if (IsConfigurationWidget)
            {

                // Sends PageConfig, flips the page visibility for Widget.visible, then redraws so
                // the On or Off image matches the new visibility.
                var message = CreateCommand(false, 0, ActionCommand.Action.PageConfig);
                SendCommand(message);

                PageViewViewModel.InvertWidgetVisibility(Widget.visible);
                UpdateWidgetState();
                return;
            }

            base.OnDown(args);

            // Runs before the access check, so the touched ACAM button shows as selected even when
            // no command is sent.
            UpdateAcamButtons();

            // ACAM commands are sent only with local video access, and they never register a
            // heartbeat. Example: a JCmd button sends JCmd, an ACAM button sends ACAM, and any
            // other button sends Write.
            if (!IsAcam || Parent.HasLocalVideoAccess)
            {
                var commandAction = isJCmd ? ActionCommand.Action.JCmd : IsAcam ? ActionCommand.Action.ACAM : ActionCommand.Action.Write;

                var message = CreateCommand(true, 0, commandAction);

                this.delayQueue.Enqueue(
                    new ButtonQueueMessage()
                    {
                        AddHeartbeat = !IsAcam,
                        RemoveHeartbeat = false,
                        MessageToSend = message
                    });
            }
        }

        public override void OnTapped(bool newOnOffState)
        {
            base.OnTapped(newOnOffState);
        }

        public override void OnLongPressed(bool newOnOffState)
        {
            // After the base handling, a long press always leaves the button on instead of
            // toggling it.
            base.OnLongPressed(newOnOffState);
            if (!IsOn)
            {
                IsOn = true;
            }
        }

        //For hold switch, cancel heartbeats
        public void CancelTimer()
        {
            // Only hold switches create Source; cancelling it ends the pending delay and so the
            // heartbeat loop.
            if (IsHoldSwitch)
            {
                this.Source.Cancel();
            }
        }

        /// <summary>
        /// Sends one HoldSwitchHeartBeat command and then schedules the next one. Each timer run calls
        /// HeartBeat again, so the loop continues until Source is cancelled.
        /// </summary>
        private void HeartBeat()
        {
            // The heartbeat carries only the widget id, and it is passed straight to the
            // communication center without SendCommand's internet check.
            ActionCommand actionCommand = new IxlaRo.ActionCommand()
            {
                Id = this.Widget.Id,
                MobileCommand = IxlaRo.ActionCommand.Action.HoldSwitchHeartBeat
            };

            IxlaRo.MessagingStack.Message message = new IxlaRo.MessagingStack.Message()
            {
                MessageType = IxlaRo.MessagingStack.MessagingEnums.MessageTypes.Command,
                Data = MessageSerializer.SerializeObject(actionCommand, false)
            };

            CommunicationCenter.GetInstance().PassDown(message);
            StartHeartBeat();
        }

        private void StartHeartBeat()
        {
            Task.Run(async () =>
            {
                // Cancelling during the delay makes Task.Delay throw inside the task, which ends
                // the loop; the flag check covers a cancel that lands just after the delay
                // finishes.
                await Task.Delay(System.TimeSpan.FromSeconds(this.HeartBeatInterval), this.Source.Token);

                if (!this.Source.IsCancellationRequested)
                {
                    HeartBeat();
                }
            });
        }

        public override void HandleDisappearing()
        {
            base.HandleDisappearing();
            // A touch still down when the page disappears never gets its up event, so OnUp is run
            // here to send the release and clear the pressed state.
            if (isPressing)
            {
                // Button was still being pressed, so clear isPressing since we will never receive an up action at this point
                this.OnUp(new DownUpEventArgs());
            }
        }

        public void UpdateAcamButtons()
        {
            // Selecting one ACAM button forces it on and forces every other ACAM button on the
            // parent page off.
            if (!IsAcam) { return; }
            IsForcedOn = true;
            IsForcedOff = false;
            foreach (var w in Parent.Widgets)
            {
                if (w is ButtonWidgetViewModel b && b != this && b.IsAcam)
                {
                    b.IsForcedOn = false;
                    b.IsForcedOff = true;
                }
            }
        }
    }
}
