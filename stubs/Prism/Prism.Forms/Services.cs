// Stand-in for Prism's IPageDialogService (Prism is not served here): Xamarin.Forms' own alert and
// action sheet on the page now shown, so the platform shows them and returns the user's answer.
using System.Linq;
using System.Threading.Tasks;
using Prism.Navigation;
using Xamarin.Forms;

namespace Prism.Services
{
    public interface IPageDialogService
    {
        Task DisplayAlertAsync(string title, string message, string cancelButton);
        Task<bool> DisplayAlertAsync(string title, string message, string acceptButton, string cancelButton);
        Task<string> DisplayActionSheetAsync(string title, string cancelButton, string destroyButton, params string[] otherButtons);
    }

    public class PageDialogService : IPageDialogService
    {
        static Page Current => PageNavigationService.ActivePath(Application.Current.MainPage).Last();

        public Task DisplayAlertAsync(string title, string message, string cancelButton)
            => Current.DisplayAlert(title, message, cancelButton);

        public Task<bool> DisplayAlertAsync(string title, string message, string acceptButton, string cancelButton)
            => Current.DisplayAlert(title, message, acceptButton, cancelButton);

        public Task<string> DisplayActionSheetAsync(string title, string cancelButton, string destroyButton, params string[] otherButtons)
            => Current.DisplayActionSheet(title, cancelButton, destroyButton, otherButtons);
    }
}
