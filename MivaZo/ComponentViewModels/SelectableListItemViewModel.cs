/*
 * Base for list entries with an icon, detail, name and parent view model, where tapping runs the
 * subclass's Selected through a shared command.
 */
using System.Windows.Input;
using Xamarin.Forms;

namespace MivaZo.ComponentViewModels
{
    public abstract class SelectableListItemViewModel
    {
        #region Constructors
        public SelectableListItemViewModel()
        {
            Init();
        }
        #endregion

        private void Init()
        {
            // Built in the constructor, so each subclass's Selected override is wired in without
            // extra setup.
            SelectCommand = new Command(Selected);
        }

        public abstract void Selected();

        public virtual ImageSource Icon { get; set; }
        public virtual string Detail { get; set; }
        public virtual string Name { get; set; }
        public virtual BaseViewModel Parent { get; set; }

        public ICommand SelectCommand { get; set; }
    }
}
