/*
 * Response group queue settings: name, description, timeout and overflow actions, agent alert
 * time, participation policy, routing method, and the agent group, queue and subscription ids.
 */
namespace Elratix.Lync.Common.Interfaces.ResponseGroups
{
	public interface IRgQueue
	{
		string Name { get; }

		string Description { get; }

		IRgTimeout Timeout { get; }

		IRgOverflow Overflow { get; }

		int AgentAlertTime { get; }

		RgParticipationPolicy AgentParticipationPolicy { get; }

		RgRoutingMethod RoutingMethod { get; }

		string AgentGroupId { get; }

		string QueueId { get; }

		string SubscriptionId { get; }
	}
}
