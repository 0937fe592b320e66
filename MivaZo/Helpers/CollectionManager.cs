/*
 * Thin holder around an ObservableCollection whose Add, Clear and Remove simply forward to Items.
 * Removing an absent item does nothing. Assigning a new Items collection replaces the one that
 * bindings may still observe.
 */
using System.Collections.ObjectModel;
using SoldeVo;
using Xamarin.Forms;

namespace MivaZo.Helpers
{
    public class CollectionManager<T>
    {
        #region Properties

        public ObservableCollection<T> Items { get; set; }

        #endregion

        #region Constructor

        public CollectionManager()
        {
            Items = new ObservableCollection<T>();
        }

        #endregion

        #region Methods

        public void Add(T newItem)
        {
            Items.Add(newItem);
        }
        
        public void Clear()
        {
            Items.Clear();
        }

        public void Remove(T oldItem)
        {
            Items.Remove(oldItem);
        }

        #endregion
    }
}
