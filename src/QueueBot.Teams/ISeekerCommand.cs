/*
 * Declares a command that acts on a Teams inbound connection asynchronously.
 */
using System.Threading.Tasks;

namespace QueueBot.Teams
{
	interface ISeekerCommand
	{
		Task Handle(TeamsInboundConnection connection);
	}
}
