/*
 * Accepts the APS lifecycle calls for VoiceGreetingProfile resources without acting on them. Post,
 * Put, Delete and the two relation handlers each pass a lambda that only returns OK to
 * ExecuteControllerAction, together with the arguments it receives. Get returns NotImplemented.
 */
using System.Net;
using System.Net.Http;
using Elratix.APSCommon.WebApi;
using Elratix.SolvaFen.ProvisioningGateway.Models.ResponseGroups;


namespace Elratix.SolvaFen.ProvisioningGateway.Controllers
{
      public class VoiceGreetingProfilesController : LyncApsControllerBase
      {
            #region Controller Methods

            // GET api/VoiceGreetingProfiles/5
            public HttpResponseMessage Get(string id)
            {
                  return NotImplemented("VoiceGreetingProfilesController.Get", id);
            }

            // POST api/VoiceGreetingProfiles
            public HttpResponseMessage Post(VoiceGreetingProfile voiceGreetingProfile)
            {
                  return ExecuteControllerAction("VoiceGreetingProfilesController.Post", () =>
                  {

                        return HttpStatusCode.OK;
                  }, voiceGreetingProfile);
            }

            // PUT api/VoiceGreetingProfiles/5
            public HttpResponseMessage Put(string id, VoiceGreetingProfile voiceGreetingProfile)
            {
                  return ExecuteControllerAction("VoiceGreetingProfilesController.Put", () =>
                  {
                        return HttpStatusCode.OK;
                  }, id, voiceGreetingProfile);
            }

            // DELETE api/VoiceGreetingProfiles/5
            public HttpResponseMessage Delete(string id)
            {
                  return ExecuteControllerAction("VoiceGreetingProfilesController.Delete", () =>
                  {
                        return HttpStatusCode.OK;
                  }, id);
            }

            /// <summary>
            /// Passes the same action name as the single-argument Post; only the extra arguments id
            /// and relation differ.
            /// </summary>
            public HttpResponseMessage Post(string id, string relation)
            {
                  return ExecuteControllerAction("VoiceGreetingProfilesController.Post", () => HttpStatusCode.OK, id, relation);
            }

            /// <summary>
            /// Passes the same action name as Delete(id), with relation and linked_id as extra
            /// arguments.
            /// </summary>
            public HttpResponseMessage Delete(string id, string relation, string linked_id)
            {
                  return ExecuteControllerAction("VoiceGreetingProfilesController.Delete", () => HttpStatusCode.OK, id, relation, linked_id);
            }

            #endregion
      }
}
