/*
 * A response group workflow: name, description, settings, workflow type, an IRgQuestion menu, and
 * the ids of its queue and schedule.
 */
namespace Elratix.Lync.Common.Interfaces.ResponseGroups
{
	public interface IRgWorkflow
	{
		string Name { get; }

		string Description { get; }

		IRgWorkflowSettings WorkflowSettings { get; }

		RgWorkflowType WorkflowType { get; }

		IRgQuestion Menu { get; }

		string QueueId { get; }

		string ScheduleId { get; }
	}
}
