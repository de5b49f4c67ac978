/*
 * Declares three Lync configuration states and the four SKU tiers that UserProfile maps product
 * codes onto.
 */
namespace Elratix.SolvaFen.ProvisioningGateway.Models
{
	public enum LyncConfigurationStatus
	{
		LyncReady,
		LyncConfiguring,
		LyncFailed
	}

	internal enum SkuTypes
	{
		SkuStandard,
		//6QH-00002
		SkuEnterprise,
		//6RH-00002
		SkuPlus,
		//6SH-00002
		SkuEnterprisePlus
		//6TH-00002
	}
}
