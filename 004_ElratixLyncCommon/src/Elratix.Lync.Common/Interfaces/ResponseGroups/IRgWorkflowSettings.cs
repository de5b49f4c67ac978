/*
 * Workflow settings: primary URI, identity, language, agent anonymity flag, time zone,
 * music-on-hold XML element and welcome message.
 */
namespace Elratix.Lync.Common.Interfaces.ResponseGroups
{
	public interface IRgWorkflowSettings
	{
		string PrimaryUri { get; }

		string Identity { get; }

		string Language { get; }

		bool AgentAnonymity { get; }

		string TimeZone { get; }

		string MusicOnHoldXmlElement { get; }

		IRgMessage WelcomeMessage { get; }
	}
}
