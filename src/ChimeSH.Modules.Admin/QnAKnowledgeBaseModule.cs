/*
 * Serves admin HTTP endpoints that create, read, update and delete QnA knowledge bases and their
 * joins to queues, plus endpoints that ask those knowledge bases questions. Each management
 * handler passes its work through TryCatchJson2 and MinRoleJson at the ADMIN level and leaves
 * storage to the shared AdminData.Instance. On the query path a question goes to
 * AdminData.GetQnAResponseAsync, whose JSON string is either returned unparsed or deserialized
 * into QnAResponse and QnAAnswer objects. For a queue, those answers are tagged with their
 * knowledge base id, merged across every joined knowledge base and ranked by score. Validation
 * sends a fixed probe question to a knowledge base described in the request body and reports
 * success only if that call does not throw.
 */
using Chime.Enums;
using Chime.Utils;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Nancy;
using Nancy.ModelBinding;
using DataLayer.DTOs;
using DataLayer;
using log4net;
using Nancy.Security;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using System.Net.Http;

namespace ChimeSH.Modules.Admin
{
    /// <summary>
    /// Body model bound by the queue answer route. NumResults starts at 1 when the body omits it,
    /// and the handler also turns an explicit 0 into 1.
    /// </summary>
    public class QnaRequestModel
    {
        public string Question { get; set; }
        public int NumResults { get; set; } = 1;
    }

    public class QnAResponse
    {
        public List<QnAAnswer> Answers { get; set; }
    }

    /// <summary>
    /// Shape that Json.NET fills from each knowledge base reply. Score is the key the queue route
    /// sorts the merged answers by.
    /// </summary>
    public class QnAAnswer
    {
        public List<string> Questions { get; set; }
        public string Answer { get; set; }
        public double Score { get; set; }
        public int Id { get; set; }
        public string Source { get; set; }

        // added to help remvoe duplicates when getting response from queue
        public int KnowledgeBaseId { get; set; }
    }

    public class QnAKnowledgeBaseModule : NancyModule
    {

        private static readonly ILog Log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        public QnAKnowledgeBaseModule()
        {
            Get["/Admin/QnAKnowledgeBases"] = AllKnowledgeBases; //get all QnA knowledge bases
            Get["/Admin/QnAKnowledgeBase/{kbid}"] = GetKnowledgeBase; //get single QnA knowledge base
            Post["/Admin/QnAKnowledgeBase"] = NewKnowledgeBase; //add single QnA knowledge base
            Post["/Admin/QnAKnowledgeBase/{kbid}"] = UpdateKnowledgeBase; //update single QnA knowledge base
            Delete["/Admin/QnAKnowledgeBase/{kbid}"] = DeleteKnowledgeBase; //delete single QnA knowledge base
            Post["/Admin/QnaKnowledgeBase/Validate"] = ValidateKnowledgeBase;

            Get["/Admin/QueueKnowledgeBaseJoins/{queueid}"] = GetQueueKnowledgebase; //get a Queue's knowledge bases
            Post["/Admin/QueueKnowledgeBaseJoins"] = NewQueueKnowledgeBase; //add new queue knowledge base join
            Delete["/Admin/QueueKnowledgeBaseJoins/{kbjid}"] = DeleteQueueKnowledgeBase; //delete queue knowledge base join

            // The true flag registers an async route, so Nancy hands the handler a
            // CancellationToken that is forwarded to the knowledge base call.
            Get["/Admin/QnAResponse/{kbid}/{question}", true] = GetQnAResponseAsync; //get QnA response from a knowledge base

            Post["/Queue/{queueId}/QnAResponse", true] = GetQueueQnAResponseAsync;
        }

        /// <summary>
        /// Checks a knowledge base definition before it is saved by sending it the question "test".
        /// The reply is only logged at debug level, and any failure becomes the error the wrapper
        /// reports.
        /// </summary>
        private object ValidateKnowledgeBase(dynamic arg)
        {
            return this.TryCatchJson2((object)arg, this.MinRoleJson(MaxRolePermissions.ADMIN,
                this.BindModel<QnAKnowledgeBaseInfo>((info, o) =>
                {
                    var response = string.Empty;
                    try
                    {
                        // Blocking on Result wraps any failure of the async call in an
                        // AggregateException, which the catch below unwraps.
                        response = AdminData.Instance.GetQnAResponseAsync(info, "test", CancellationToken.None).Result;
                    }
                    catch (AggregateException e)
                    {
                        var ex = e.InnerException;
                        // For an HTTP failure that has its own inner cause, such as a connection
                        // error, that cause's message is the one surfaced, and the
                        // HttpRequestException is kept as the inner exception.
                        if (ex is HttpRequestException req)
                        {
                            if (req.InnerException != null)
                            {
                                throw new InvalidOperationException(req.InnerException.Message, req);
                            }
                        }

                        // Any other inner failure is thrown again unwrapped, so the caller sees
                        // the real exception type and not AggregateException.
                        if (ex != null)
                        {
                            throw ex;
                        }
                    }
                    Log.Debug(response);

                    return this.SuccessResponse();
                }))
                );
        }

        private async Task<object> GetQnAResponseAsync(dynamic arg, CancellationToken cancellationToken)
        {
            try
            {
                // The role check is done by hand because this async handler does not go through
                // the MinRoleJson wrapper.
                if (ChimeRoleProvider.GetMaximumRoleForUser(NancyUtils.GetUsername(Context)) < MaxRolePermissions.ADMIN)
                    return this.NotAuthorizedJson();
                // Both route values are cast from dynamic, so a non-numeric kbid throws here and
                // ends in the catch as a failure response.
                int kbid = (int)arg.kbid;
                string question = (string)arg.question;
                // The optional "top" query value sets how many answers are requested and is 1 when
                // absent.
                int top = NancyUtils.GetQueryParam(Request, "top", 1);
                return await AdminData.Instance.GetQnAResponseAsync(kbid, question, cancellationToken, top);
            }
            catch (Exception e)
            {
                Log.Error("Exception in " + e.TargetSite.Name, e);
                return this.FailureResponse(e.Message, e.Message);
            }
        }

        private async Task<object> GetQueueQnAResponseAsync(dynamic arg, CancellationToken ct)
        {
            try
            {
                int queueId = (int)arg.queueId;
                var model = this.Bind<QnaRequestModel>();
                // A body that sends NumResults as 0 is treated like one that omits it, so at least
                // one answer is requested per knowledge base.
                if (model.NumResults == 0)
                {
                    model.NumResults = 1;
                }

                // Only the knowledge base ids of the queue's joins are kept, and each one is
                // queried in turn.
                var joins = AdminData.Instance.GetQueueKnowledgeBaseJoin(queueId).Select(kb => kb.KnowledgeBaseId).ToList();

                var results = new List<QnAAnswer>();

                foreach (var join in joins)
                {
                    // A failure for one knowledge base is logged and skipped, so the other
                    // knowledge bases still contribute answers.
                    try
                    {
                        string req = await AdminData.Instance.GetQnAResponseAsync(join, model.Question, ct, model.NumResults);

                        var knowledgeBase = JsonConvert.DeserializeObject<QnAResponse>(req);

                        // A reply with no Answers list throws here and is handled by the
                        // per-knowledge-base catch.
                        foreach (var answer in knowledgeBase.Answers)
                        {
                            // Tagging each answer with its source id keeps answers from different
                            // knowledge bases apart after they are merged.
                            answer.KnowledgeBaseId = join;
                            results.Add(answer);
                        }
                    }
                    catch (Exception e)
                    {
                        Log.Error("Exception in " + e.TargetSite.Name + ": " + e.Message, e);
                    }
                }
                // Example: knowledge base 3 returns scores 0.8 and 0.4 and knowledge base 7
                // returns 0.6. The merged result is ordered 0.8 from 3, then 0.6 from 7, then 0.4
                // from 3.
                return NancyUtils.JsonResponse(results.OrderByDescending(a => a.Score));
            }
            catch (Exception e)
            {
                Log.Error("Exception in " + e.TargetSite.Name, e);
                return this.FailureResponse(e.Message, e.Message);
            }
        }

        private object GetQueueKnowledgebase(dynamic arg)
        {
            // The route value is converted before the wrapper is called, so a conversion failure
            // is raised here and not inside the wrapped handler.
            int queueid = arg.queueid;
            return this.TryCatchJson2((object)arg, this.MinRoleJson(MaxRolePermissions.ADMIN, o => NancyUtils.JsonResponse(AdminData.Instance.GetQueueKnowledgeBaseJoin(queueid))));

        }

        private object NewQueueKnowledgeBase(dynamic arg)
        {
            return this.TryCatchJson2((object)arg, this.MinRoleJson(MaxRolePermissions.ADMIN,
                this.BindModel<QueueKnowledgebaseJoinsInfo>((knowledgebasejoin, o) =>
                {
                    AdminData.Instance.CreateQueueKnowledgeBaseJoin(knowledgebasejoin);
                    return this.SuccessResponse();
                })));
        }

        private object DeleteQueueKnowledgeBase(dynamic arg)
        {
            int kbjid = arg.kbjid;
            return this.TryCatchJson2((object)arg, this.MinRoleJson(MaxRolePermissions.ADMIN, o =>
                {
                    AdminData.Instance.DeleteQueueKnowledgeBaseJoin(kbjid);
                    return this.SuccessResponse();
                }
            ));
        }

        private object AllKnowledgeBases(dynamic arg)
        {
            return this.TryCatchJson2((object)arg, this.MinRoleJson(MaxRolePermissions.ADMIN, o => NancyUtils.JsonResponse(AdminData.Instance.GetQnAKnowledgeBases())));
        }

        private object GetKnowledgeBase(dynamic arg)
        {
            int kbid = arg.kbid;
            return this.TryCatchJson2((object)arg, this.MinRoleJson(MaxRolePermissions.ADMIN, o => NancyUtils.JsonResponse(AdminData.Instance.GetQnAKnowledgeBase(kbid))));
        }

        private object NewKnowledgeBase(dynamic arg)
        {
            return this.TryCatchJson2((object)arg, this.MinRoleJson(MaxRolePermissions.ADMIN,
                this.BindModel<DataLayer.Data.QnAKnowledgeBase>((knowledgebase, o) =>
                {
                    AdminData.Instance.CreateKnowledgeBase(knowledgebase);
                    return this.SuccessResponse();
                })));
        }

        private object UpdateKnowledgeBase(dynamic arg)
        {
            // The kbid route segment is not read. The knowledge base to update is whatever the
            // bound body identifies.
            return this.TryCatchJson2((object)arg, this.MinRoleJson(MaxRolePermissions.ADMIN,
                this.BindModel<DataLayer.Data.QnAKnowledgeBase>((knowledgebase, o) =>
                {
                    AdminData.Instance.UpdateQnAKnowledgeBase(knowledgebase);
                    return this.SuccessResponse();
                })));
        }

        private object DeleteKnowledgeBase(dynamic arg)
        {
            int kbid = arg.kbid;
            return this.TryCatchJson2((object)arg, this.MinRoleJson(MaxRolePermissions.ADMIN, o =>
            {
                AdminData.Instance.DeleteKnowledgeBase(kbid);
                return this.SuccessResponse();
            }
            ));
        }
    }
}
