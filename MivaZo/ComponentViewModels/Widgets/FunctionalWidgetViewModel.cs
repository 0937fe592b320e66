/*
 * Base for touchable widgets. It holds on, forced on/off, fault and pressed flags and redraws with
 * UpdateWidgetState when one of them changes. OnDown and OnUp time each press with TappedTimer to
 * tell a tap from a long press, and after a release they schedule a state request to the coach.
 * IgnoreUpdates drops state coming from the coach between the press and that request.
 * CreateCommand builds serialized ActionCommand messages, and SendCommand passes them down or
 * shows an alert when the device is internet-connected and the widget is not internet-enabled.
 */
using System;
using SolreDor;
using SoldeVo;
using SoldeVo.Enums;
using IxlaRo;
using IxlaRo.MessagingStack;
using IxlaRo.MessagingStack.MessageData;
using IxsaTec.Helpers;
using static IxsaTec.Util.ThreadRunnerAccess;
using MivaZo.Helpers;
using MR.Gestures;
using Prism.Commands;
using Xamarin.Forms;

namespace MivaZo.ComponentViewModels.Widgets
{
    public class FunctionalWidgetViewModel : WidgetViewModel
    {
        #region Fields

        private bool isFault;
        private bool isOn;
        private bool isForcedOn;
        private bool isForcedOff;
        private bool isPressed;
        private FunctionalWidget functionalWidget;

        public SyncGroupViewModel syncGroupViewModel;
        private CustomTimer requestStateTimer;

        private static string InternetNotEnabledMessage = "Sorry, this feature can only be controlled within Bluetooth range of your Coach.";
        private static string InternetNotEnabledTitle = "Not internet-enabled";

        /// <summary>
        /// A press held 250 ms or more counts as a long press; a shorter one counts as a tap.
        /// </summary>
        private int longPressMilli = 250;
        private bool needsToRequestStatus = true;
        /// <summary>
        /// Widgets whose idMapIndex is between 44 and 47 inclusive never ignore coach updates and
        /// never request their state after a release.
        /// </summary>
        private readonly int SPECIAL_STATUS_MINIMUM = 44;
        private readonly int SPECIAL_STATUS_MAXIMUM = 47;

        /// <summary>
        /// Delay in milliseconds before the state request after a release; each instance can change
        /// it, and the default is 1500.
        /// </summary>
        public int RequestStateTimerDuration = FunctionalWidgetViewModel.DefaultTimerDuration;

        #endregion Fields

        public FunctionalWidgetViewModel(FunctionalWidget widget) : base(widget)
        {
            this.functionalWidget = widget;
            this.DownCommand = new DelegateCommand<DownUpEventArgs>(OnDown);
            this.UpCommand = new DelegateCommand<DownUpEventArgs>(OnUp);
            this.TappedTimer = new WidgetStopWatch();

            if ((functionalWidget.idMapIndex >= SPECIAL_STATUS_MINIMUM) && (functionalWidget.idMapIndex <= SPECIAL_STATUS_MAXIMUM))
            {
                needsToRequestStatus = false;
            }
        }

        public override void RelocateComponents(double xMovement, double yMovement)
        {
			base.RelocateComponents(xMovement , yMovement);
            functionalWidget.touchX += xMovement;
            functionalWidget.touchY += yMovement;
        }

        public static int DefaultTimerDuration => 1500;

        public int LongPressMilli => longPressMilli;

        public bool IsOn
        {
            get
            {
                // ForcedOff wins over everything, then ForcedOn or the widget's own state; for
                // example, isOn true with IsForcedOff true reads false.
                if (IsForcedOff)
                {
                    return false;
                }

                return isForcedOn || isOn;
            }
            set
            {
                // Stores only the widget's own state, so while a forced flag is set the value read
                // back may not change.
                if (isOn != value)
                {
                    SetProperty(ref isOn , value);
                    UpdateWidgetState();
                }
            }
        }

        public bool IsForcedOn
        {
            get => isForcedOn;
            set
            {
                if (isForcedOn != value)
                {
                    SetProperty(ref isForcedOn, value);
                    UpdateWidgetState();
                }
            }
        }

        public bool IsForcedOff
        {
            get => isForcedOff;
            set
            {
                if (isForcedOff != value)
                {
                    SetProperty(ref isForcedOff, value);
                    UpdateWidgetState();
                }
            }
        }

        public bool IsFault
        {
            get { return isFault; }
            set
            {
                if (isFault != value)
                {
                    SetProperty(ref isFault , value);
                    UpdateWidgetState();
                }
            }
        }

        public virtual bool IsPressed
        {
            get { return isPressed; }
            set
            {
                // Unlike the other state setters, this one redraws on every set, even when the
                // value is unchanged.
                SetProperty(ref isPressed , value);
                UpdateWidgetState();
            }
        }

        public WidgetStopWatch TappedTimer { get; set; }

        public Xamarin.Forms.Rectangle TouchZoneBounds
        {
            get
            {
                return new Xamarin.Forms.Rectangle(functionalWidget.touchX , functionalWidget.touchY , functionalWidget.touchWidth , functionalWidget.touchHeight);
            }
        }

        public DelegateCommand<DownUpEventArgs> UpCommand { get; private set; }

        public DelegateCommand<DownUpEventArgs> DownCommand { get; private set; }

        public bool IgnoreUpdates { get; set; }

        public virtual void OnDown(DownUpEventArgs args)
        {
            // While pressed, coach state is ignored so the press is not overwritten; the on state
            // is saved for the tap toggle, and any pending state request is cancelled so it cannot
            // clear IgnoreUpdates during the press.
            IgnoreUpdates = needsToRequestStatus;
            TappedTimer.OriginalState = this.IsOn;
            TappedTimer.Reset();
            TappedTimer.Start();
            IsPressed = true;

            if (requestStateTimer != null)
            {
                requestStateTimer.Cancel();
                requestStateTimer = null;
            }

            if (functionalWidget.buzzerDefine > -1)
            {
                Parent.Sound?.PlayBuzzer(functionalWidget.buzzerDefine);
            }

            Parent.ResetTimeout();
        }

        public virtual void OnUp(DownUpEventArgs args)
        {
            IsPressed = false;
            Parent.ResetTimeout();

            if (needsToRequestStatus)
            {
                // One RequestState runs after the delay, and it turns IgnoreUpdates back off.
                this.requestStateTimer = new CustomTimer(RequestStateTimerDuration , () => { RequestState(); });
                requestStateTimer.Start();
            }

            if (TappedTimer.IsRunning)
            {
                TappedTimer.Stop();
                // Example with the 250 ms threshold: a 300 ms press calls OnLongPressed with the
                // opposite of the saved on state, while a 100 ms press calls OnTapped, which flips
                // IsOn by default.
                if (TappedTimer.Elapsed.TotalMilliseconds >= LongPressMilli)
                {
                    //On Long Press
                     OnLongPressed(!TappedTimer.OriginalState);
                }
                else
                {
                    //On Tap
                    OnTapped(!TappedTimer.OriginalState);
                }
            }
        }

        public void AddToSyncGroup(SyncGroupViewModel model)
        {
            syncGroupViewModel = model;
        }

        public virtual void OnTapped(bool onOffState)
        {
            IsOn = onOffState;
        }

        public virtual void OnLongPressed(bool onOffState)
        {
        }

        #region Helper Methods

        public Message CreateCommand(bool pressed, int value = 0, ActionCommand.Action action = ActionCommand.Action.Write)
        {
            // Value defaults to 0 and action defaults to Write.
            int id = Widget.Id;
            // A reactor sends its commands under the actor's widget id, but keeps its own page id.
            if (syncGroupViewModel != null && syncGroupViewModel.Actor != null && Widget.GroupSyncType() == GroupSyncTypeEnum.Reactor)
            {
                id = syncGroupViewModel.Actor.Widget.Id;
            }

            ActionCommand actionCommand = new ActionCommand()
            {
                Id = id,
                PageId = this.Widget.PageId,
                IsPressed = pressed,
                MobileCommand = action,
                Value = value
            };

            Message message = new Message()
            {
                MessageType = MessagingEnums.MessageTypes.Command,
                Data = MessageSerializer.SerializeObject(actionCommand, false)
            };
            return message;
        }

        public override void ParseCoachCommand (ActionCommand command)
        {
            base.ParseCoachCommand(command);

            // While updates are ignored, the coach's on, pressed and fault values are dropped, but
            // the sync group still gets the command.
            if (!IgnoreUpdates)
            {
                this.IsOn = command.On;
                this.IsPressed = command.IsPressed;
                this.IsFault = command.Fault;
            }

            if (syncGroupViewModel != null)
            {
                syncGroupViewModel.IssueCommand(this , command);
            }
        }

        /// <summary>
        /// Send a request to the coach to get it's current state
        /// </summary>
        public void RequestState()
        {
            // The message type is StateRequest, not Command, so SendCommand's internet check does
            // not block it.
            var query = new Query();
            query.Id = this.functionalWidget.Id;
            query.ParentId = this.functionalWidget.PageId;
            var message = new Message();
            message.MessageType = IxlaRo.MessagingStack.MessagingEnums.MessageTypes.StateRequest;
            message.Data = IxlaRo.MessageSerializer.SerializeObject(query , false);

            this.SendCommand(message);
            IgnoreUpdates = false;
        }

        public bool SendCommand(IxlaRo.MessagingStack.Message message)
        {
            // Only command messages are blocked, and only when the device is connected over the
            // internet and the widget's InternetEnabled flag is not 1.
            if (message.MessageType == MessagingEnums.MessageTypes.Command && CommunicationCenter.GetInstance().IsInternetConnected && functionalWidget.InternetEnabled != 1)
            {
                var notification = new Notification()
                {
                    Message = InternetNotEnabledMessage,
                    Title = InternetNotEnabledTitle,
                    NotificationType = Notification.NotificationTypes.Alert
                };

                // The alert is shown on the UI thread; returning false tells callers such as
                // ProcessQueuedMessage that nothing was sent.
                UiThreadRunner.RunOnUiThread(this.NotifyUser, notification);
                return false;
            }

            CommunicationCenter.GetInstance().PassDown(message);
            return true;
        }
        #endregion
    }
}
