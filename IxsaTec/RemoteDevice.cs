/*
 * Abstract base for devices; only subclasses can construct it or assign ConnectCommand.
 */
using System.Windows.Input;
using Xamarin.Forms;

namespace IxsaTec
{
	public abstract class RemoteDevice
	{
		public ICommand ConnectCommand { get; protected set; }
        #region Constructors
        protected RemoteDevice()
		{
		}
        #endregion
    }
}
