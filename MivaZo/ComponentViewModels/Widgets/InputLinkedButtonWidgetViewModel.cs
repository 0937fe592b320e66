/*
 * Turns a button into a keypad or confirm key that acts on a linked numeric widget, InputRegister.
 * The constructor reads actionOrPage once. Keypad codes append a digit. The passcode and
 * feature-code enter codes jump to a page taken from app settings when the register matches the
 * system passcode. The two load codes send an fload command carrying the register's value. All of
 * this happens on release and only when InputRegister has been set; pressing does nothing.
 */
using IxlaRo;
using IxlaRo.MessagingStack;
using static IxlaRo.MessagingStack.MessagingEnums;
using IxsaTec.Settings;
using MR.Gestures;
using Xamarin.Forms;

namespace MivaZo.ComponentViewModels.Widgets
{
    public class InputLinkedButtonWidgetViewModel : ButtonWidgetViewModel
    {
        public enum PressActionType
        {
            KeyPadFill,
            PageJump,
            LoadCommand
        }

        /// <summary>
        /// Codes that match none of the constructor's branches keep these defaults.
        /// </summary>
        private readonly PressActionType SpecialAction = PressActionType.KeyPadFill;

        public NumericWidgetViewModel InputRegister { get; set; }

        private readonly int PageToJumpTo = -1;
        private readonly string CommandToExecute = string.Empty;
        private readonly int ValueToFill = -1;
        /// <summary>
        /// The connected coach's passcode, read when Enter is released: the view model is cached
        /// across coaches.
        /// </summary>
        private int SystemPasscode => DependencyService.Get<IAppSettingsAccess>().GetSystemPasscode();

        public InputLinkedButtonWidgetViewModel(SoldeVo.ButtonWidget widget) : base(widget, false)
        {
            var settings = DependencyService.Get<IAppSettingsAccess>();
            if (widget.actionOrPage == GlobalConfig.PASSCODE_ENTER)
            {
                SpecialAction = PressActionType.PageJump;
                
                PageToJumpTo = settings.IdSetupPageId;
            }
            else if (widget.actionOrPage == GlobalConfig.FEATURE_CODE_ENTER)
            {
                SpecialAction = PressActionType.PageJump;
                PageToJumpTo = settings.FeatureCodePageId;
            }
            else if (widget.actionOrPage == GlobalConfig.MEMORY_MAP_LOAD)
            {
                SpecialAction = PressActionType.LoadCommand;
                CommandToExecute = "fload 1 ";
            }
            else if (widget.actionOrPage == GlobalConfig.FEATURE_CODE_LOAD)
            {
                SpecialAction = PressActionType.LoadCommand;
                CommandToExecute = "fload 2 ";
            }
            else if (widget.actionOrPage >= GlobalConfig.KEYPAD_0 && widget.actionOrPage <= GlobalConfig.KEYPAD_9)
            {
                SpecialAction = PressActionType.KeyPadFill;
                // Gives a digit from 0 to 9: the code's offset within the block from KEYPAD_0 to
                // KEYPAD_9.
                ValueToFill = widget.actionOrPage - GlobalConfig.KEYPAD_0; //get the value of the button
            }
        }

        public override void OnUp(DownUpEventArgs args)
        {
            if (InputRegister != null)
            {
                if (SpecialAction == PressActionType.KeyPadFill)
                {
                    var val = (int)InputRegister.Value;
                    var valueToSet = val;
                    //if there are already three digits in the widget
                    if (val >= 100)
                    {
                        valueToSet = val % 100; //drop first digit
                    }
                    valueToSet *= 10; //shift to left one by one decimal place
                    valueToSet += ValueToFill; //add fill number to reg

                    InputRegister.Value = valueToSet;
                }
                else if (SpecialAction == PressActionType.PageJump)
                {
                    if ((int)InputRegister.Value == SystemPasscode)
                    {
                        Parent.NavigateToPage(PageToJumpTo);
                    }
                    else
                    {
                        // A wrong code clears the register before the alert, so the user starts
                        // over.
                        InputRegister.Value = 0;
                        Parent.DialogService.DisplayAlertAsync("Invalid Passcode!", "The passcode entered does not match the system's passcode.  Please try again", "OK");
                    }
                }
                else if (SpecialAction == PressActionType.LoadCommand)
                {
                    var value = (int)InputRegister.Value;

                    // With MEMORY_MAP_LOAD and a register of 7, this is "fload 1 7".
                    var command = $"{CommandToExecute}{value}";
                    var message = new Message()
                    {
                        MessageType = MessageTypes.RtuCommand,
                        Data = MessageSerializer.SerializeString(command)
                    };

                    Parent.SendMessageAndWaitForResponse(message, "Coach is loading the specified file...");
                }
            }
        }

        public override void OnDown(DownUpEventArgs args)
        {

        }
    }
}
