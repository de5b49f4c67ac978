/*
 * One level of an interactive voice response tree: a prompt, the allowed responses, and optional
 * no-answer and invalid-answer prompts. A response may nest another question. The methods walk
 * this tree recursively to prune incomplete parts and to swap in server-side ids for audio files
 * and queues. They are run after the tree is deserialized and before it is handed over through the
 * interface.
 */
using System.Collections;
using System.Collections.Generic;
using Newtonsoft.Json;
using Elratix.Lync.Common.Interfaces.ResponseGroups;

namespace Elratix.SolvaFen.ProvisioningGateway.Models.ResponseGroups
{
    public class RgQuestion : IRgQuestion
    {
        [JsonProperty("question")]
        public RgMessage Question { get; set; }

        [JsonProperty("responses", NullValueHandling = NullValueHandling.Include)]
        public RgResponse[] Responses { get; set; }

        [JsonProperty("noAnswer")]
        public RgMessage NoAnswer { get; set; }

        [JsonProperty("invalidAnswer")]
        public RgMessage InvalidAnswer { get; set; }
        IRgMessage IRgQuestion.Question { get { return Question; } }
        /// <summary>
        /// Array covariance lets RgResponse[] be returned as IList&lt;IRgResponse&gt;. Storing any
        /// other IRgResponse type through that list throws at runtime.
        /// </summary>
        IList<IRgResponse> IRgQuestion.Responses { get { return Responses; } }
        IRgMessage IRgQuestion.NoAnswer { get { return NoAnswer; } }
        IRgMessage IRgQuestion.InvalidAnswer { get { return InvalidAnswer; } }

        /// <summary>
        /// Prunes incomplete parts of the tree in place. Question and Responses are dereferenced
        /// with no null check, so both must be set before calling, at every nested level too.
        /// </summary>
        public void RemoveUndefinedAnswers()
        {
            if (InvalidAnswer != null)
            {
                // An audio file with an empty identity counts as undefined and is dropped first. A
                // message whose type is also unset is then removed as a whole.
                if (InvalidAnswer.AudioFile != null && string.IsNullOrEmpty(InvalidAnswer.AudioFile.Identity))
                    InvalidAnswer.AudioFile = null;

                if (!InvalidAnswer.MessageType.HasValue)
                {
                    InvalidAnswer = null;
                }
            }

            if (NoAnswer != null)
            {
                if (NoAnswer.AudioFile != null && string.IsNullOrEmpty(NoAnswer.AudioFile.Identity))
                    NoAnswer.AudioFile = null;

                if (!NoAnswer.MessageType.HasValue)
                {
                    NoAnswer = null;
                }
            }

            // The main prompt is never removed, only stripped of an undefined audio file.
            if (Question.AudioFile != null && string.IsNullOrEmpty(Question.AudioFile.Identity))
                Question.AudioFile = null;
            
            foreach (var response in Responses)
            {
                if (response.Question != null)
                {
                    // A nested question with null or empty responses is cut off. Otherwise the
                    // same pruning recurses into it.
                    if (response.Question.Responses == null || response.Question.Responses.Length < 1)
                    {
                        response.Question = null;
                    }
                    else
                    {
                        response.Question.RemoveUndefinedAnswers();
                    }
                }
            }
        }

        /// <summary>
        /// Remaps audio file ids throughout the tree, guarding every level against null. Messages
        /// delegate to RgMessage, which changes only File messages whose id is in the map.
        /// </summary>
        internal void UpdateAudioFileIds(IDictionary idMap)
        {
            if (InvalidAnswer != null)
                InvalidAnswer.UpdateAudioFileIds(idMap);
            
            if (NoAnswer != null)
                NoAnswer.UpdateAudioFileIds(idMap);

            if (Question != null)
                Question.UpdateAudioFileIds(idMap);

            if (Responses != null)
            {
                foreach (var response in Responses)
                {
                    if (response.Question != null)
                        response.Question.UpdateAudioFileIds(idMap);
                }
            }
        }

        /// <summary>
        /// Copies each queue response's server queue id from the map, keyed by AgentQueueId. A
        /// missing key throws KeyNotFoundException, and Responses must be non-null.
        /// </summary>
        internal void UpdateQueueId(Dictionary<string, AgentQueue> queues)
        {
            foreach (var response in Responses)
            {
                // A queue response ends its branch, so only non-queue responses recurse into their
                // nested question.
                if (response.Action == RgResponseAction.Queue)
                    response.QueueId = queues[response.AgentQueueId].QueueId;
                else if (response.Question != null)
                    response.Question.UpdateQueueId(queues);
            }
        }
    }
}
