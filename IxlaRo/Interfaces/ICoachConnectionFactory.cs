/*
 * Extends the connection factory with a callback that receives a created Connection.
 */
using IxlaRo.MessagingStack;

namespace IxlaRo.Interfaces
{
    public interface ICoachConnectionFactory : IConnectionFactory
	{
        void ConnectionLayerCreated(Connection connection);
	}
}
