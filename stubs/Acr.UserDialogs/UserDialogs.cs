// Stand-in for the Acr.UserDialogs package (not served here): confirm, alert and prompt are shown
// through Xamarin.Forms' own DisplayAlert/DisplayPromptAsync on the current page, so the platform
// shows them and the user answers; the progress dialog keeps its state.
using System.Linq;
using System.Threading.Tasks;
using Xamarin.Forms;

namespace Acr.UserDialogs
{
    public interface IUserDialogs
    {
        Task<bool> ConfirmAsync(ConfirmConfig config);
        Task<bool> ConfirmAsync(string message, string title = null, string okText = null, string cancelText = null);
        Task AlertAsync(AlertConfig config);
        Task AlertAsync(string message, string title = null, string okText = null);
        Task<PromptResult> PromptAsync(PromptConfig config);
        IProgressDialog Progress(ProgressDialogConfig config);
    }

    public static class UserDialogs
    {
        public static IUserDialogs Instance { get; } = new FormsUserDialogs();
    }

    class FormsUserDialogs : IUserDialogs
    {
        // The page the user sees: the top modal page, else the main page, down through
        // master-detail and navigation pages.
        static Page CurrentPage()
        {
            var root = Application.Current.MainPage;
            var page = root.Navigation.ModalStack.LastOrDefault() ?? root;
            while (true)
            {
                if (page is MasterDetailPage md) page = md.Detail;
                else if (page is NavigationPage nav) page = nav.CurrentPage;
                else return page;
            }
        }

        public Task<bool> ConfirmAsync(ConfirmConfig config) =>
            ConfirmAsync(config.Message, config.Title, config.OkText, config.CancelText);

        public Task<bool> ConfirmAsync(string message, string title = null, string okText = null, string cancelText = null)
        {
            okText = okText ?? "Ok";
            // Without a cancel text the dialog has the one button, which confirms.
            if (string.IsNullOrEmpty(cancelText))
                return Device.InvokeOnMainThreadAsync(async () => { await CurrentPage().DisplayAlert(title, message, okText); return true; });
            return Device.InvokeOnMainThreadAsync(() => CurrentPage().DisplayAlert(title, message, okText, cancelText));
        }

        public Task AlertAsync(AlertConfig config) => AlertAsync(config.Message, config.Title);

        public Task AlertAsync(string message, string title = null, string okText = null) =>
            Device.InvokeOnMainThreadAsync(() => CurrentPage().DisplayAlert(title, message, okText ?? "Ok"));

        // Xamarin.Forms' prompt has no masked input, so InputType.Password shows plain text.
        public async Task<PromptResult> PromptAsync(PromptConfig config)
        {
            var text = await Device.InvokeOnMainThreadAsync(() =>
                CurrentPage().DisplayPromptAsync(config.Title, config.Message, config.OkText, "Cancel"));
            return new PromptResult(text != null, text ?? string.Empty);
        }

        /// <summary>
        /// The returned dialog draws nothing and the config is ignored. Show and Hide only set
        /// IsShowing, and PercentComplete is only stored, unlike Acr.UserDialogs, whose progress
        /// dialog appears on screen.
        /// </summary>
        public IProgressDialog Progress(ProgressDialogConfig config) => new ProgressDialog();
    }

    class ProgressDialog : IProgressDialog
    {
        public int PercentComplete { get; set; }
        public bool IsShowing { get; private set; }
        public void Show() => IsShowing = true;
        public void Hide() => IsShowing = false;
    }

    public interface IProgressDialog
    {
        int PercentComplete { get; set; }
        bool IsShowing { get; }
        void Show();
        void Hide();
    }

    public class ConfirmConfig
    {
        public string Title { get; set; }
        public string Message { get; set; }
        public string OkText { get; set; } = "Ok";
        public string CancelText { get; set; } = "Cancel";
    }

    public class AlertConfig
    {
        public string Title { get; set; }
        public string Message { get; set; }
    }

    public enum InputType { Default, Password }

    public class PromptConfig
    {
        public string Title { get; set; }
        public string Message { get; set; }
        public InputType InputType { get; set; }
        public string OkText { get; set; } = "Ok";
    }

    public class PromptResult
    {
        public PromptResult(bool ok, string value) { Ok = ok; Value = value; }
        public bool Ok { get; }
        public string Value { get; }
    }

    public class ProgressDialogConfig
    {
        public string Title { get; set; }
        public bool IsDeterministic { get; set; }
    }
}
