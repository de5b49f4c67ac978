using System.Net;
using System.Net.Http;

namespace Elratix.SolvaFen.ProvisioningGateway.Controllers
{
	using Models;
	using BusinessLogic;

	public class PhoneNumberBlockTypesController : LyncApsControllerBase
	{
		/// <summary>
		/// Get collection of resources
		/// </summary>
		/// <param name="id"></param>
		/// <returns></returns>
		public HttpResponseMessage Get(string id)
		{
			return NotImplemented("PhoneNumberBlockTypesController.Get", id);
		}

		/// <summary>
		/// Create new resource
		/// </summary>
		/// <param name="blockType"></param>
		/// <returns></returns>
		public HttpResponseMessage Post(PhoneNumberBlockType blockType)
		{
			return ExecuteControllerAction("PhoneNumberBlockTypesController.Post", () =>
				{
					return HttpStatusCode.OK;
				}, blockType);
		}

		/// <summary>
		/// Update resource
		/// </summary>
		/// <param name="id"></param>
		/// <param name="blockType"></param>
		/// <returns></returns>
		public HttpResponseMessage Put(string id, PhoneNumberBlockType blockType)
		{
			return ExecuteControllerAction("PhoneNumberBlockTypesController.Put", () =>
			{
				return HttpStatusCode.OK;
			}, id, blockType);
		}

		/// <summary>
		/// Delete resource
		/// </summary>
		/// <param name="id"></param>
		/// <returns></returns>
		public HttpResponseMessage Delete(string id)
		{
			return ExecuteControllerAction("PhoneNumberBlockTypesController.Delete", () =>
			{
				return HttpStatusCode.OK;
			}, id);
		}

		/// <summary>
		/// Link resources
		/// </summary>
		/// <param name="id"></param>
		/// <param name="relation"></param>
		/// <returns></returns>
		public HttpResponseMessage Post(string id, string relation)
		{
			// Uses the same action name string as the create overload above. That name alone does
			// not tell a link request from a create request. Only the arguments passed after the
			// lambda differ.
			return ExecuteControllerAction("PhoneNumberBlockTypesController.Post", () =>
			{
				return HttpStatusCode.OK;
			}, id, relation);
		}

		/// <summary>
		/// Unlink resources resource
		/// </summary>
		/// <param name="id"></param>
		/// <param name="relation"></param>
		/// <param name="linked_id"></param>
		/// <returns></returns>
		public HttpResponseMessage Delete(string id, string relation, string linked_id)
		{
			// Shares its action name with the single-id Delete. Only the extra relation and
			// linked_id arguments set an unlink call apart from a delete call.
			return ExecuteControllerAction("PhoneNumberBlockTypesController.Delete", () =>
			{
				return HttpStatusCode.OK;
			}, id, relation, linked_id);
		}
	}
}
